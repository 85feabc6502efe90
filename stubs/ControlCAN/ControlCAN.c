/*
 * Stand-in for the ControlCAN driver library and a USB-CAN adapter, so CanBridge runs on Linux.
 * Not the vendor's driver: it exports the nine VCI_ functions CanBridge loads, with the struct
 * layouts CanBridge declares. Adapters plugged in come from CONTROLCAN_DEVICES, a comma list of
 * type:index pairs (default "4:0"). Each transmitted frame is put into the same channel's receive
 * queue, as if a peer on the bus echoed it back.
 * Build: gcc -shared -fPIC -pthread -o ControlCAN.dll ControlCAN.c
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    uint32_t ID, TimeStamp;
    uint8_t TimeFlag, SendType, RemoteFlag, ExternFlag, DataLen, Data[8], Reserved[3];
} VCI_CAN_OBJ;

typedef struct {
    uint32_t AccCode, AccMask, Reserved;
    uint8_t Filter, Timing0, Timing1, Mode;
} VCI_INIT_CONFIG;

#define MAX_DEVICES 16
#define MAX_CHANNELS 4
#define QUEUE_SIZE 1024

typedef struct {
    VCI_CAN_OBJ frames[QUEUE_SIZE];
    uint32_t head, count;
} Queue;

typedef struct {
    uint32_t type, index;
    int open;
    Queue queues[MAX_CHANNELS];
} Device;

static Device devices[MAX_DEVICES];
static int device_count = -1;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static void load_devices(void)
{
    const char *env = getenv("CONTROLCAN_DEVICES");
    char list[256];
    strncpy(list, env ? env : "4:0", sizeof list - 1);
    list[sizeof list - 1] = 0;
    device_count = 0;
    for (char *save, *pair = strtok_r(list, ",", &save); pair && device_count < MAX_DEVICES; pair = strtok_r(NULL, ",", &save)) {
        unsigned type, index;
        if (sscanf(pair, "%u:%u", &type, &index) == 2) {
            devices[device_count].type = type;
            devices[device_count].index = index;
            device_count++;
        }
    }
}

/* The plugged-in device, or NULL. Called with the lock held. */
static Device *find(uint32_t type, uint32_t index)
{
    if (device_count < 0) load_devices();
    for (int i = 0; i < device_count; i++)
        if (devices[i].type == type && devices[i].index == index) return &devices[i];
    return NULL;
}

/* The channel's queue on an open device, or NULL. Called with the lock held. */
static Queue *queue(uint32_t type, uint32_t index, uint32_t can)
{
    Device *d = find(type, index);
    return d && d->open && can < MAX_CHANNELS ? &d->queues[can] : NULL;
}

uint32_t VCI_OpenDevice(uint32_t type, uint32_t index, uint32_t reserved)
{
    (void)reserved;
    pthread_mutex_lock(&lock);
    Device *d = find(type, index);
    if (d) d->open = 1;
    pthread_mutex_unlock(&lock);
    return d != NULL;
}

uint32_t VCI_CloseDevice(uint32_t type, uint32_t index)
{
    pthread_mutex_lock(&lock);
    Device *d = find(type, index);
    int ok = d && d->open;
    if (ok) d->open = 0;
    pthread_mutex_unlock(&lock);
    return ok;
}

static uint32_t channel_ok(uint32_t type, uint32_t index, uint32_t can)
{
    pthread_mutex_lock(&lock);
    int ok = queue(type, index, can) != NULL;
    pthread_mutex_unlock(&lock);
    return ok;
}

uint32_t VCI_InitCAN(uint32_t type, uint32_t index, uint32_t can, VCI_INIT_CONFIG *config)
{
    (void)config;
    return channel_ok(type, index, can);
}

uint32_t VCI_SetReference(uint32_t type, uint32_t index, uint32_t can, uint32_t ref_type, void *data)
{
    (void)ref_type; (void)data;
    return channel_ok(type, index, can);
}

uint32_t VCI_StartCAN(uint32_t type, uint32_t index, uint32_t can)
{
    return channel_ok(type, index, can);
}

uint32_t VCI_Transmit(uint32_t type, uint32_t index, uint32_t can, VCI_CAN_OBJ *send, uint32_t len)
{
    uint32_t sent = 0;
    pthread_mutex_lock(&lock);
    Queue *q = queue(type, index, can);
    for (; q && sent < len && q->count < QUEUE_SIZE; sent++, q->count++)
        q->frames[(q->head + q->count) % QUEUE_SIZE] = send[sent];
    pthread_mutex_unlock(&lock);
    return sent;
}

uint32_t VCI_GetReceiveNum(uint32_t type, uint32_t index, uint32_t can)
{
    pthread_mutex_lock(&lock);
    Queue *q = queue(type, index, can);
    uint32_t count = q ? q->count : 0;
    pthread_mutex_unlock(&lock);
    return count;
}

uint32_t VCI_Receive(uint32_t type, uint32_t index, uint32_t can, VCI_CAN_OBJ *receive, uint32_t len, int32_t wait_time)
{
    (void)wait_time;
    uint32_t read = 0;
    pthread_mutex_lock(&lock);
    Queue *q = queue(type, index, can);
    for (; q && read < len && q->count > 0; read++, q->count--, q->head = (q->head + 1) % QUEUE_SIZE)
        receive[read] = q->frames[q->head];
    pthread_mutex_unlock(&lock);
    return read;
}

uint32_t VCI_ClearBuffer(uint32_t type, uint32_t index, uint32_t can)
{
    pthread_mutex_lock(&lock);
    Queue *q = queue(type, index, can);
    if (q) q->head = q->count = 0;
    pthread_mutex_unlock(&lock);
    return q != NULL;
}
