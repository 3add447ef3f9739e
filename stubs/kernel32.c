// Stand-in for the Windows console API in kernel32: SetConsoleCtrlHandler only. SIGINT, SIGQUIT and
// SIGHUP reach the handler as CTRL_C_EVENT, CTRL_BREAK_EVENT and CTRL_CLOSE_EVENT, on a thread of
// their own; where it returns false, or none is set, the signal's default action follows.
#include <pthread.h>
#include <signal.h>
#include <unistd.h>

typedef int (*HandlerRoutine)(int ctrlType);

static HandlerRoutine handler;
static int pipeFds[2] = { -1, -1 };

static void onSignal(int sig)
{
    unsigned char b = sig;
    write(pipeFds[1], &b, 1);
}

static void *dispatch(void *unused)
{
    unsigned char sig;
    while (read(pipeFds[0], &sig, 1) == 1)
    {
        HandlerRoutine current = handler;
        if (current == NULL || !current(sig == SIGINT ? 0 : sig == SIGQUIT ? 1 : 2))
        {
            signal(sig, SIG_DFL);
            kill(getpid(), sig);
        }
    }
    return NULL;
}

int SetConsoleCtrlHandler(HandlerRoutine routine, int add)
{
    if (pipeFds[0] < 0)
    {
        pthread_t thread;
        pipe(pipeFds);
        pthread_create(&thread, NULL, dispatch, NULL);
        signal(SIGINT, onSignal);
        signal(SIGQUIT, onSignal);
        signal(SIGHUP, onSignal);
    }
    handler = add ? routine : NULL;
    return 1;
}
