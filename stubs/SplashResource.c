/*
 * Stand-in for the maker's native SplashResource.dll, which can't be had. Built with gcc to
 * libSplashResource.so, which Mono loads for [DllImport("SplashResource.dll")].
 *
 * Its markdata format is its own: the PNG file's bytes, then after its IEND chunk one line for
 * each field in ImageDataType order (Username, Application, Version, IPAddress, CopyrightStart,
 * CopyrightEnd, BundleID, UpdateCheckURL, ReleaseID), each ended by '\n'.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* The last field returned on this thread; it stays valid until the thread's next call. */
static __thread char* s_field = NULL;

/* Returns field ndx as a NUL-terminated string, or NULL when the file can't be read, has no IEND
 * chunk or has no such line. */
const char* get_markdata(const char* pfilename, int ndx)
{
    FILE* file = fopen(pfilename, "rb");
    if (file == NULL)
    {
        return NULL;
    }

    /* Read the whole file, whatever its size. */
    size_t size = 0;
    size_t capacity = 65536;
    unsigned char* data = malloc(capacity);
    size_t got;
    while (data != NULL && (got = fread(data + size, 1, capacity - size, file)) > 0)
    {
        size += got;
        if (size == capacity)
        {
            capacity *= 2;
            unsigned char* grown = realloc(data, capacity);
            if (grown == NULL)
            {
                free(data);
            }
            data = grown;
        }
    }
    fclose(file);
    if (data == NULL)
    {
        return NULL;
    }

    /* Walk the chunks after the 8 byte signature: length, type, data, CRC. */
    size_t pos = 8;
    size_t markdata = 0;
    while (pos + 8 <= size)
    {
        size_t length = ((size_t)data[pos] << 24) | ((size_t)data[pos + 1] << 16) | ((size_t)data[pos + 2] << 8) | data[pos + 3];
        if (length > size)
        {
            break;
        }
        size_t next = pos + 12 + length;
        if (memcmp(data + pos + 4, "IEND", 4) == 0)
        {
            markdata = next;
            break;
        }
        pos = next;
    }
    if (markdata == 0 || markdata > size || ndx < 0)
    {
        free(data);
        return NULL;
    }

    /* Skip ndx lines, then take the next line that is ended by '\n'. */
    const unsigned char* line = data + markdata;
    const unsigned char* end = data + size;
    const unsigned char* newline = NULL;
    for (int i = 0; i <= ndx; i++)
    {
        newline = memchr(line, '\n', (size_t)(end - line));
        if (newline == NULL)
        {
            free(data);
            return NULL;
        }
        if (i < ndx)
        {
            line = newline + 1;
        }
    }

    free(s_field);
    s_field = malloc((size_t)(newline - line) + 1);
    if (s_field != NULL)
    {
        memcpy(s_field, line, (size_t)(newline - line));
        s_field[newline - line] = '\0';
    }
    free(data);
    return s_field;
}
