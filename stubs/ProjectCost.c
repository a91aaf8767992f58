/*
 * Stand-in for ProjectCost, the program that UpdateApplication updates; the real one
 * can't be had here. Built as a native ProjectCost.exe, so that it shows as ProjectCost
 * with its own path, the way the updater's kill step looks for it. Each start appends its
 * process id to ProjectCost.starts in the working folder; it then stays running until it
 * is stopped.
 */
#include <stdio.h>
#include <unistd.h>

int main(void)
{
    FILE *f = fopen("ProjectCost.starts", "a");
    if (f == NULL)
        return 1;
    fprintf(f, "%d\n", (int)getpid());
    fclose(f);
    for (;;)
        pause();
}
