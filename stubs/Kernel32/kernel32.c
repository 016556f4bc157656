/*
 * Stand-in for the Windows console API (Kernel32), which Linux lacks.
 * Not the real library: it carries only SetConsoleCtrlHandler, the one call
 * Program makes. It keeps the handler and, on SIGINT, hands CTRL_C_EVENT (0)
 * to it from a thread of its own; the signal handler only writes to a pipe.
 */
#include <pthread.h>
#include <signal.h>
#include <stdbool.h>
#include <unistd.h>

#define CTRL_C_EVENT 0

typedef bool (*HandlerRoutine)(int ctrlType);

static HandlerRoutine handler;
static int signalPipe[2] = { -1, -1 };

static void on_sigint(int signo)
{
    char c = (char)signo;
    (void)!write(signalPipe[1], &c, 1);
}

static void *dispatch(void *arg)
{
    char c;
    (void)arg;
    while (read(signalPipe[0], &c, 1) == 1)
    {
        HandlerRoutine current = handler;
        if (current == NULL || !current(CTRL_C_EVENT))
        {
            signal(SIGINT, SIG_DFL);
            raise(SIGINT);
        }
    }
    return NULL;
}

bool SetConsoleCtrlHandler(HandlerRoutine routine, bool add)
{
    if (!add)
    {
        if (handler == routine) handler = NULL;
        return true;
    }

    handler = routine;
    if (signalPipe[0] == -1)
    {
        pthread_t thread;
        struct sigaction action = { 0 };
        if (pipe(signalPipe) != 0) return false;
        if (pthread_create(&thread, NULL, dispatch, NULL) != 0) return false;
        pthread_detach(thread);
        action.sa_handler = on_sigint;
        sigemptyset(&action.sa_mask);
        action.sa_flags = SA_RESTART;
        sigaction(SIGINT, &action, NULL);
    }
    return true;
}
