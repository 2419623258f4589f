/* Stand-in for Windows' user32.dll on Linux, built as libuser32.dll.so: one message queue.
   PostMessage queues a message; PeekMessage takes the oldest one whatever its filters, 0 when none.
   Both are safe to call from any thread. */
#include <pthread.h>
#include <stdint.h>

#define QUEUE_SIZE 256

typedef struct { void *hwnd; unsigned int message; uintptr_t wParam; intptr_t lParam; unsigned int time; struct { int x, y; } pt; } MSG;

static MSG queue[QUEUE_SIZE];
static unsigned int head, count;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

intptr_t PostMessage(void *hwnd, unsigned int message, uintptr_t wParam, intptr_t lParam)
{
    int posted = 0;
    pthread_mutex_lock(&lock);
    if (count < QUEUE_SIZE) {
        MSG msg = { hwnd, message, wParam, lParam };
        queue[(head + count++) % QUEUE_SIZE] = msg;
        posted = 1;
    }
    pthread_mutex_unlock(&lock);
    return posted;
}

int PeekMessage(MSG *msg, void *hwnd, unsigned int min, unsigned int max, unsigned int remove)
{
    int found = 0;
    pthread_mutex_lock(&lock);
    if (count > 0) {
        *msg = queue[head];
        head = (head + 1) % QUEUE_SIZE;
        count--;
        found = 1;
    }
    pthread_mutex_unlock(&lock);
    return found;
}
