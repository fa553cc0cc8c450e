/*
 * usb1mc.c - stand-in for the native library that talks to the 7000-1MC fire-alarm panel
 * on USB. This is a plain replacement written for running under Mono, not the real one.
 * The panel's memory is the folder named by the environment variable USB1MC_DEVICE
 * (config.bin, log.txt); when it is unset, empty or not an existing folder, the panel
 * counts as not plugged in and every call fails. Each call returns 0 on success.
 */
#define _POSIX_C_SOURCE 200809L
#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>

/* Builds <device>/<name> into buf; 0 when the device folder exists. */
static int device_file(const char *name, char *buf, size_t size)
{
    const char *dev = getenv("USB1MC_DEVICE");
    struct stat st;
    int n;
    if (dev == NULL || dev[0] == '\0')
        return 1;
    if (stat(dev, &st) != 0 || !S_ISDIR(st.st_mode))
        return 1;
    n = snprintf(buf, size, "%s/%s", dev, name);
    return (n < 0 || (size_t)n >= size) ? 1 : 0;
}

static int copy_file(const char *from, const char *to)
{
    FILE *in, *out;
    char chunk[4096];
    size_t got;
    int failed = 0;
    if (from == NULL || to == NULL || from[0] == '\0' || to[0] == '\0')
        return 1;
    in = fopen(from, "rb");
    if (in == NULL)
        return 1;
    out = fopen(to, "wb");
    if (out == NULL) {
        fclose(in);
        return 1;
    }
    while ((got = fread(chunk, 1, sizeof chunk, in)) > 0) {
        if (fwrite(chunk, 1, got, out) != got) {
            failed = 1;
            break;
        }
    }
    if (ferror(in))
        failed = 1;
    fclose(in);
    if (fclose(out) != 0)
        failed = 1;
    return failed;
}

int downloadBIN(const char *path)
{
    char file[4096];
    if (device_file("config.bin", file, sizeof file) != 0)
        return 1;
    return copy_file(file, path);
}

int uploadBIN(const char *path)
{
    char file[4096];
    if (device_file("config.bin", file, sizeof file) != 0)
        return 1;
    return copy_file(path, file);
}

/* The stand-in keeps one log text for every language, so lang is not used. */
int downloadLOG(const char *path, const char *lang)
{
    char file[4096];
    (void)lang;
    if (device_file("log.txt", file, sizeof file) != 0)
        return 1;
    return copy_file(file, path);
}
