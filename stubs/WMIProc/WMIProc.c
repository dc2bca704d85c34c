/*
 * Stand-in for WMIProc.dll, the native library that talks to the laptop's ACPI device, which is
 * not here. Built with gcc into a shared library named WMIProc.dll beside the program. It
 * simulates the device's table of status words, one per device id, kept in the plain text file
 * ACPITable.txt beside this library: one "id=word" a line, both in hex (for example
 * 00110014=00010032).
 *   One_Method_INT(STSD, id, ret): ret[0] gets the id's word, 0 for an id the table lacks.
 *   Two_WMIMethod_INT(SVED, 0x00110014, 0 or 1, ret): clears or sets bit 19 (GPU fan full
 *   speed) of that id's word, writes the table back and answers ret[0] = 1.
 * Every function returns a 32-bit BOOL and fails when the table file is missing.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>

#define METHOD_STSD 0x53545344 /* "STSD" packed as the caller packs method names */
#define METHOD_SVED 0x53564544 /* "SVED" */
#define GPU_FAN_ID 0x00110014
#define FULL_SPEED_BIT (1u << 19)
#define MAX_ENTRIES 64

/* Each call reads the file anew, so a change by another process is seen at once. */
struct table
{
    unsigned int ids[MAX_ENTRIES];
    unsigned int words[MAX_ENTRIES];
    int count;
};

static int table_path(char *path, size_t size)
{
    Dl_info info;
    const char *slash;
    if (!dladdr((void *)table_path, &info) || info.dli_fname == NULL)
        return 0;
    slash = strrchr(info.dli_fname, '/');
    if (slash == NULL)
        return snprintf(path, size, "ACPITable.txt") < (int)size;
    return snprintf(path, size, "%.*s/ACPITable.txt", (int)(slash - info.dli_fname), info.dli_fname) < (int)size;
}

static int load_table(struct table *table)
{
    char path[4096];
    FILE *file;
    unsigned int id, word;
    if (!table_path(path, sizeof path) || (file = fopen(path, "r")) == NULL)
        return 0;
    table->count = 0;
    while (table->count < MAX_ENTRIES && fscanf(file, " %x = %x", &id, &word) == 2)
    {
        table->ids[table->count] = id;
        table->words[table->count] = word;
        table->count++;
    }
    fclose(file);
    return 1;
}

static int save_table(const struct table *table)
{
    char path[4096];
    FILE *file;
    int i;
    if (!table_path(path, sizeof path) || (file = fopen(path, "w")) == NULL)
        return 0;
    for (i = 0; i < table->count; i++)
        fprintf(file, "%08X=%08X\n", table->ids[i], table->words[i]);
    return fclose(file) == 0;
}

static int find_entry(const struct table *table, unsigned int id)
{
    int i;
    for (i = 0; i < table->count; i++)
        if (table->ids[i] == id)
            return i;
    return -1;
}

int InitializeATKACPIDevice(void)
{
    struct table table;
    return load_table(&table);
}

int UninitializeATKACPIDevice(void)
{
    return 1;
}

int One_Method_INT(int method, int id, int *ret)
{
    struct table table;
    int entry;
    if (method != METHOD_STSD || !load_table(&table))
        return 0;
    entry = find_entry(&table, (unsigned int)id);
    ret[0] = entry < 0 ? 0 : (int)table.words[entry];
    return 1;
}

int Two_WMIMethod_INT(int method, int id, int arg, int *ret)
{
    struct table table;
    int entry;
    if (method != METHOD_SVED || id != GPU_FAN_ID || (arg != 0 && arg != 1) || !load_table(&table))
        return 0;
    entry = find_entry(&table, (unsigned int)id);
    if (entry < 0)
        return 0;
    if (arg)
        table.words[entry] |= FULL_SPEED_BIT;
    else
        table.words[entry] &= ~FULL_SPEED_BIT;
    if (!save_table(&table))
        return 0;
    ret[0] = 1;
    return 1;
}
