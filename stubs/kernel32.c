/*
 * kernel32.c - stand-in for the console functions of kernel32.dll used by the fire-alarm
 * panel tools for their -c flag. This is a plain replacement written for running under
 * Mono, not the real Windows library: a process here already has its terminal, so
 * nothing is allocated or freed.
 */
#include <unistd.h>

int AllocConsole(void)
{
    return 1;
}

/* 1 when standard output is a terminal, which counts as a console to attach to. */
int AttachConsole(int pid)
{
    (void)pid;
    return isatty(1) ? 1 : 0;
}

int FreeConsole(void)
{
    return 1;
}
