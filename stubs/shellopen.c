/* Stand-in for Windows' association of .eml files with the user's mail program, preloaded into
   mono (LD_PRELOAD, see README): a path ending in ".eml" counts as executable, and executing it
   runs "xdg-open <path>" found on PATH instead. Nothing else is intercepted. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <string.h>
#include <unistd.h>

static int is_eml(const char *path)
{
    size_t length = path ? strlen(path) : 0;
    return length >= 4 && strcmp(path + length - 4, ".eml") == 0;
}

int access(const char *path, int mode)
{
    int (*real_access)(const char *, int) = (int (*)(const char *, int))dlsym(RTLD_NEXT, "access");
    if (mode == X_OK && is_eml(path))
        return 0;
    return real_access(path, mode);
}

int execve(const char *path, char *const argv[], char *const envp[])
{
    int (*real_execve)(const char *, char *const[], char *const[]) =
        (int (*)(const char *, char *const[], char *const[]))dlsym(RTLD_NEXT, "execve");
    if (is_eml(path))
    {
        char *const open_argv[] = { "xdg-open", (char *)path, NULL };
        return execvpe("xdg-open", open_argv, envp);
    }
    return real_execve(path, argv, envp);
}
