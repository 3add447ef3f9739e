// Stand-in for the Windows console API in kernel32, SetConsoleCtrlHandler only. SIGINT, SIGQUIT
// and SIGHUP, the Unix counterparts of Ctrl+C, Ctrl+Break and closing the console, are handed to
// the handler as CTRL_C_EVENT, CTRL_BREAK_EVENT and CTRL_CLOSE_EVENT on a thread of their own.
#include <pthread.h>
#include <signal.h>
#include <unistd.h>

typedef int (*HandlerRoutine)(int ctrlType);

static HandlerRoutine handler;
static int pipeFds[2] = { -1, -1 };
static const int signals[] = { SIGINT, SIGQUIT, SIGHUP };

static void onSignal(int sig)
{
    // Only the pipe is written here; the handler runs on the dispatch thread.
    unsigned char b = (unsigned char)sig;
    write(pipeFds[1], &b, 1);
}

static void *dispatch(void *unused)
{
    unsigned char sig;
    while (read(pipeFds[0], &sig, 1) == 1)
    {
        int ctrlType = sig == SIGINT ? 0 : sig == SIGQUIT ? 1 : 2;
        HandlerRoutine current = handler;
        if (current == NULL || !current(ctrlType))
        {
            // Not handled: the signal's default action follows.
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
        struct sigaction action = { 0 };
        pipe(pipeFds);
        pthread_create(&thread, NULL, dispatch, NULL);
        action.sa_handler = onSignal;
        for (int i = 0; i < 3; i++)
        {
            sigaction(signals[i], &action, NULL);
        }
    }
    if (add)
    {
        handler = routine;
    }
    else if (handler == routine)
    {
        handler = NULL;
    }
    return 1;
}
