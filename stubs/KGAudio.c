/* Stand-in for the plugin's native library KGAudio: it keeps the recorded audio as the encoded data
   (no codec) and the buffer handed to the player, in memory. */
#include <stdlib.h>
#include <string.h>

static unsigned char *s_encodeData = NULL;
static int s_encodeLength = 0;
static unsigned char *s_playBuffer = NULL;
static int s_playLength = 0;

static void Keep(unsigned char **data, int *length, const void *buffer, int size)
{
    free(*data);
    *data = malloc(size > 0 ? size : 1);
    memcpy(*data, buffer, size);
    *length = size;
}

int GetEncodeDataLength(void)
{
    return s_encodeLength;
}

int ReadEncodeData(void *buffer, int size)
{
    int n = size < s_encodeLength ? size : s_encodeLength;
    memcpy(buffer, s_encodeData, n);
    return n;
}

void SetPlayBuffer(const void *buffer, int size)
{
    Keep(&s_playBuffer, &s_playLength, buffer, size);
}

/* The microphone stand-in puts the recorded bytes in. */
void PutEncodeData(const void *buffer, int size)
{
    Keep(&s_encodeData, &s_encodeLength, buffer, size);
}

/* The player stand-in reads the play buffer out; it answers the buffer's whole length. */
int ReadPlayBuffer(void *buffer, int size)
{
    memcpy(buffer, s_playBuffer, size < s_playLength ? size : s_playLength);
    return s_playLength;
}
