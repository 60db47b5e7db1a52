/*
 * Stand-in for the desktop service's native IPC client library (OafIpc.dll), which cannot be had
 * here. It exports the functions that Daybreak's IPC/OafIpcPlugin.cs imports, with their
 * signatures, and talks to the stand-in service (stubs/oaf_service.py) over a Unix-domain stream
 * socket, one JSON message per line each way. The socket's path comes from OAFIPC_SOCKET, else
 * /tmp/oafipc.sock. Mono loads it for "OafIpc.dll" as libOafIpc.so:
 *
 *     cc -shared -fPIC -o stubs/libOafIpc.so stubs/OafIpc.c
 */
#define _GNU_SOURCE
#include <errno.h>
#include <poll.h>
#include <pthread.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

/* The values of OafIpcPlugin.ReplyType. */
enum { REPLY_ERROR = -1, REPLY_EMPTY = 0, REPLY_MESSAGE = 1, REPLY_CONNECTION_CLOSE = 2 };

/* The IPC thread polls while other threads send, disconnect and destroy. */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int sock = -1;
static bool connected;
static bool close_pending;  /* the service has closed; ConnectionClose is still to be reported */
static bool error_pending;  /* a socket error; Error is still to be reported */
static char *received;      /* bytes read but not yet handed out as whole lines */
static size_t received_length;

static void close_socket(void)
{
    if (sock >= 0)
        close(sock);
    sock = -1;
    connected = false;
}

/* Moves what has arrived into the received buffer, without blocking. Called with the lock held. */
static void receive_available(void)
{
    while (connected) {
        char chunk[4096];
        ssize_t count = recv(sock, chunk, sizeof chunk, MSG_DONTWAIT);
        if (count > 0) {
            received = realloc(received, received_length + count);
            memcpy(received + received_length, chunk, count);
            received_length += count;
        } else if (count == 0) {
            close_socket();
            close_pending = true;
        } else if (errno != EINTR) {
            if (errno != EAGAIN && errno != EWOULDBLOCK) {
                close_socket();
                error_pending = true;
            }
            break;
        }
    }
}

bool OafIpc_Connect(void)
{
    const char *path = getenv("OAFIPC_SOCKET");
    struct sockaddr_un address = { .sun_family = AF_UNIX };
    strncpy(address.sun_path, path && *path ? path : "/tmp/oafipc.sock", sizeof address.sun_path - 1);

    pthread_mutex_lock(&lock);
    close_socket();
    close_pending = error_pending = false;
    received_length = 0;
    sock = socket(AF_UNIX, SOCK_STREAM, 0);
    connected = sock >= 0 && connect(sock, (struct sockaddr *) &address, sizeof address) == 0;
    if (!connected)
        close_socket();
    bool result = connected;
    pthread_mutex_unlock(&lock);
    return result;
}

/* The loose permissions are those of the service's end; a client socket has none to set. */
bool OafIpc_ConnectLoosePerms(void)
{
    return OafIpc_Connect();
}

void OafIpc_Disconnect(void)
{
    pthread_mutex_lock(&lock);
    close_socket();
    pthread_mutex_unlock(&lock);
}

void OafIpc_Destroy(void)
{
    pthread_mutex_lock(&lock);
    close_socket();
    free(received);
    received = NULL;
    received_length = 0;
    close_pending = error_pending = false;
    pthread_mutex_unlock(&lock);
}

bool OafIpc_IsConnected(void)
{
    pthread_mutex_lock(&lock);
    bool result = connected;
    pthread_mutex_unlock(&lock);
    return result;
}

void OafIpc_Send(const char *message)
{
    pthread_mutex_lock(&lock);
    size_t length = strlen(message);
    char *line = malloc(length + 1);
    memcpy(line, message, length);
    line[length++] = '\n';
    for (size_t sent = 0; connected && sent < length;) {
        ssize_t count = send(sock, line + sent, length - sent, MSG_NOSIGNAL | MSG_DONTWAIT);
        if (count >= 0) {
            sent += count;
        } else if (errno == EAGAIN || errno == EWOULDBLOCK) {
            /* The service may wait for its replies to be read before it reads on, so replies
               are taken in while the send waits for room. */
            receive_available();
            struct pollfd room = { .fd = sock, .events = POLLOUT };
            if (connected)
                poll(&room, 1, 10);
        } else if (errno != EINTR) {
            close_socket();
            error_pending = true;
        }
    }
    free(line);
    pthread_mutex_unlock(&lock);
}

/*
 * A BSTR as Mono reads and frees it: a 4-byte byte length, then the UTF-16LE text and a zero,
 * from malloc; the caller gets a pointer to the text. The UTF-8 line is decoded on the way.
 */
static uint16_t *to_bstr(const char *text, size_t length)
{
    uint32_t *block = malloc(sizeof(uint32_t) + (length + 1) * sizeof(uint16_t));
    uint16_t *units = (uint16_t *) (block + 1);
    size_t count = 0;
    for (size_t i = 0; i < length;) {
        unsigned char lead = text[i++];
        int follow = lead < 0x80 ? 0 : (lead & 0xE0) == 0xC0 ? 1 : (lead & 0xF0) == 0xE0 ? 2 : (lead & 0xF8) == 0xF0 ? 3 : -1;
        uint32_t point = follow <= 0 ? lead : lead & (0x3F >> follow);
        for (; follow > 0 && i < length && (text[i] & 0xC0) == 0x80; follow--)
            point = (point << 6) | (text[i++] & 0x3F);
        if (follow != 0)
            point = 0xFFFD;
        if (point >= 0x10000) {
            point -= 0x10000;
            units[count++] = 0xD800 | (point >> 10);
            units[count++] = 0xDC00 | (point & 0x3FF);
        } else {
            units[count++] = point;
        }
    }
    units[count] = 0;
    *block = count * sizeof(uint16_t);
    return units;
}

/* Never blocks: reads what has arrived, then hands out one whole line or one event. */
int OafIpc_GetReply(uint16_t **message, int32_t *code)
{
    *message = NULL;
    *code = 0;

    pthread_mutex_lock(&lock);
    receive_available();

    int result = REPLY_EMPTY;
    char *end = received_length > 0 ? memchr(received, '\n', received_length) : NULL;
    if (end != NULL) {
        size_t length = end - received;
        *message = to_bstr(received, length);
        received_length -= length + 1;
        memmove(received, end + 1, received_length);
        result = REPLY_MESSAGE;
    } else if (error_pending) {
        error_pending = false;
        result = REPLY_ERROR;
    } else if (close_pending) {
        close_pending = false;
        result = REPLY_CONNECTION_CLOSE;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int OafIpc_GetServerProcessId(void)
{
    struct ucred peer;
    socklen_t size = sizeof peer;
    int pid = 0;
    pthread_mutex_lock(&lock);
    if (connected && getsockopt(sock, SOL_SOCKET, SO_PEERCRED, &peer, &size) == 0)
        pid = peer.pid;
    pthread_mutex_unlock(&lock);
    return pid;
}
