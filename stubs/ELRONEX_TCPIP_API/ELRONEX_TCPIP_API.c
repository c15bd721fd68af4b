/*
 * Stand-in for the native ELRONEX TCP/IP API (ELRONEX_TCPIP_API.dll), which can't be had here.
 * Written from its C# callers (TSILxNameServer, TSILxDataWriter, CsvReader): the log, the data
 * set that CsvReader packs into one multicast packet, and a TCP name server that answers each
 * client with the tag list, one name a line. Built as libELRONEX_TCPIP_API.so, which Mono finds
 * for DllImport("ELRONEX_TCPIP_API.dll") on LD_LIBRARY_PATH.
 */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define BUFFER_SIZE 16000

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char **slots;
static int slot_count;
static char **tags;
static int tag_count;

static int server_port;
static int server_open;
static int white_board;
static char server_ifaddr[64];
static int listen_fd = -1;
static volatile int running;
static pthread_t server_thread;

static void free_list(char **list, int count)
{
    for (int i = 0; i < count; i++)
        free(list[i]);
    free(list);
}

int elronex_tcpip_log_it(const char *msg)
{
    printf("%s\n", msg);
    fflush(stdout);
    return 0;
}

int elronex_tcpip_log_error(const char *msg)
{
    fprintf(stderr, "%s\n", msg);
    return 0;
}

/* ---------------------------- data set ---------------------------- */

void elronex_tcpip_data_set_size(int count)
{
    pthread_mutex_lock(&lock);
    free_list(slots, slot_count);
    slot_count = count > 0 ? count : 0;
    slots = calloc(slot_count, sizeof(char *));
    pthread_mutex_unlock(&lock);
}

int elronex_tcpip_data_set_value(int index, const char *text)
{
    int length = -1;
    pthread_mutex_lock(&lock);
    if (index >= 0 && index < slot_count) {
        free(slots[index]);
        slots[index] = strdup(text);
        length = (int)strlen(text);
    }
    pthread_mutex_unlock(&lock);
    return length;
}

int elronex_tcpip_data_get_buffer(char *buffer)
{
    int length = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < slot_count; i++) {
        int n = snprintf(buffer + length, BUFFER_SIZE - length, "%s%s",
                         i ? "," : "", slots[i] ? slots[i] : "");
        length += n < BUFFER_SIZE - length ? n : BUFFER_SIZE - 1 - length;
    }
    buffer[length] = '\0';
    pthread_mutex_unlock(&lock);
    return length;
}

/* --------------------------- name server --------------------------- */

int elronex_tcpip_name_server_open(int port)
{
    server_port = port;
    server_open = 1;
    return 0;
}

int elronex_tcpip_name_server_set_interface_address(const char *address)
{
    snprintf(server_ifaddr, sizeof server_ifaddr, "%s", address);
    return 0;
}

int elronex_tcpip_name_server_clear_long_tag_list(void)
{
    pthread_mutex_lock(&lock);
    free_list(tags, tag_count);
    tags = NULL;
    tag_count = 0;
    pthread_mutex_unlock(&lock);
    return 0;
}

int elronex_tcpip_name_server_add_long_tag_name(const char *name)
{
    pthread_mutex_lock(&lock);
    char **grown = realloc(tags, (tag_count + 1) * sizeof(char *));
    if (grown) {
        tags = grown;
        tags[tag_count++] = strdup(name);
    }
    pthread_mutex_unlock(&lock);
    return grown ? 0 : -1;
}

int elronex_tcpip_name_server_tag_list_length(void)
{
    return tag_count;
}

static void *serve_clients(void *unused)
{
    (void)unused;
    for (;;) {
        struct sockaddr_in peer;
        socklen_t peer_length = sizeof peer;
        int client = accept(listen_fd, (struct sockaddr *)&peer, &peer_length);
        if (client < 0)
            break;

        pthread_mutex_lock(&lock);
        int sent = tag_count;
        for (int i = 0; i < tag_count; i++)
            dprintf(client, "%s\n", tags[i]);
        pthread_mutex_unlock(&lock);
        close(client);

        if (white_board) {
            printf("Name Server: sent %d names to %s\n", sent, inet_ntoa(peer.sin_addr));
            fflush(stdout);
        }
    }
    return NULL;
}

int elronex_tcpip_name_server_start(void)
{
    if (!server_open)
        return -1;
    if (running)
        return 0;

    struct sockaddr_in address = { .sin_family = AF_INET, .sin_port = htons(server_port) };
    address.sin_addr.s_addr = htonl(INADDR_ANY);
    if (server_ifaddr[0] && inet_pton(AF_INET, server_ifaddr, &address.sin_addr) != 1)
        return -1;

    int one = 1;
    listen_fd = socket(AF_INET, SOCK_STREAM, 0);
    setsockopt(listen_fd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
    if (bind(listen_fd, (struct sockaddr *)&address, sizeof address) < 0 || listen(listen_fd, 16) < 0
        || pthread_create(&server_thread, NULL, serve_clients, NULL) != 0) {
        close(listen_fd);
        listen_fd = -1;
        return -1;
    }
    running = 1;
    return 0;
}

int elronex_tcpip_name_server_stop(void)
{
    if (!running)
        return 0;
    shutdown(listen_fd, SHUT_RDWR);    /* wakes the accept() of serve_clients */
    pthread_join(server_thread, NULL);
    close(listen_fd);
    listen_fd = -1;
    running = 0;
    return 0;
}

int elronex_tcpip_name_server_is_open(void)
{
    return server_open;
}

int elronex_tcpip_name_server_is_running(void)
{
    return running;
}

int elronex_tcpip_name_server_white_board_on(void)
{
    white_board = 1;
    return 0;
}

int elronex_tcpip_name_server_white_board_off(void)
{
    white_board = 0;
    return 0;
}

int elronex_tcpip_name_server_close(void)
{
    elronex_tcpip_name_server_stop();
    elronex_tcpip_name_server_clear_long_tag_list();
    server_ifaddr[0] = '\0';
    server_open = 0;
    return 0;
}
