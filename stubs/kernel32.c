/*
 * Stand-in for the two Windows kernel32 profile calls that SecurityTool imports,
 * GetPrivateProfileString and WritePrivateProfileString, for running under Mono off
 * Windows. The build compiles it into libkernel32.so beside SecurityTool.exe, where Mono
 * finds it for [DllImport("kernel32")]. Sections and keys match without regard to case,
 * spaces around names and values are trimmed, and a backslash in a path is a separator.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

typedef struct { char **lines; size_t count; } Lines;

static char *unix_path(const char *path)
{
    char *copy = strdup(path), *p;
    for (p = copy; *p; ++p)
        if (*p == '\\')
            *p = '/';
    return copy;
}

/* Each line keeps its own end of line, so a rewrite leaves the other lines as they were. */
static Lines read_lines(const char *path)
{
    Lines file = { NULL, 0 };
    char *name = unix_path(path), *line = NULL;
    size_t cap = 0;
    FILE *f = fopen(name, "r");
    free(name);
    if (!f)
        return file;
    while (getline(&line, &cap, f) != -1) {
        file.lines = realloc(file.lines, (file.count + 1) * sizeof(char *));
        file.lines[file.count++] = strdup(line);
    }
    free(line);
    fclose(f);
    return file;
}

static void free_lines(Lines *file)
{
    size_t i;
    for (i = 0; i < file->count; ++i)
        free(file->lines[i]);
    free(file->lines);
}

/* Trims the span [*start, *end) of spaces and line ends. */
static void trim(const char **start, const char **end)
{
    while (*start < *end && isspace((unsigned char)**start))
        ++*start;
    while (*end > *start && isspace((unsigned char)(*end)[-1]))
        --*end;
}

static int same_name(const char *start, const char *end, const char *name)
{
    const char *name_end = name + strlen(name);
    trim(&name, &name_end);
    return (size_t)(end - start) == (size_t)(name_end - name) && strncasecmp(start, name, end - start) == 0;
}

/* 1 when the line is the header of the section, 0 for another header, -1 for any other line. */
static int section_header(const char *line, const char *section)
{
    const char *start = line, *end = line + strlen(line), *close;
    trim(&start, &end);
    if (start == end || *start != '[' || !(close = memchr(start, ']', end - start)))
        return -1;
    ++start;
    trim(&start, &close);
    return same_name(start, close, section);
}

/* Returns the trimmed value of the line when it holds the key, else NULL. */
static const char *key_value(const char *line, const char *key, const char **value_end)
{
    const char *start = line, *equals = strchr(line, '='), *end;
    if (!equals)
        return NULL;
    end = equals;
    trim(&start, &end);
    if (!same_name(start, end, key))
        return NULL;
    start = equals + 1;
    *value_end = start + strlen(start);
    trim(&start, value_end);
    return start;
}

/* Finds the section's header line and the key's line in it, -1 where absent; *section_end is
   the line after the last non-blank line of the section. */
static void find(const Lines *file, const char *section, const char *key,
                 long *header, long *key_line, long *section_end)
{
    size_t i;
    const char *value_end;
    *header = *key_line = *section_end = -1;
    for (i = 0; i < file->count; ++i) {
        int is_header = section_header(file->lines[i], section);
        if (is_header == 0 && *header >= 0)
            return;
        if (is_header == 1 && *header < 0) {
            *header = *section_end = i;
            ++*section_end;
            continue;
        }
        if (*header < 0 || is_header != -1)
            continue;
        if (strspn(file->lines[i], " \t\r\n") != strlen(file->lines[i]))
            *section_end = i + 1;
        if (*key_line < 0 && key_value(file->lines[i], key, &value_end))
            *key_line = i;
    }
}

static int copy_out(const char *value, size_t length, char *buffer, int size)
{
    if (size <= 0)
        return 0;
    if (length > (size_t)size - 1)
        length = size - 1;
    memcpy(buffer, value, length);
    buffer[length] = '\0';
    return (int)length;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *buffer, int size, const char *path)
{
    Lines file = read_lines(path);
    long header, key_line, section_end;
    const char *value, *value_end;
    int length;
    find(&file, section, key, &header, &key_line, &section_end);
    if (key_line >= 0) {
        value = key_value(file.lines[key_line], key, &value_end);
        length = copy_out(value, value_end - value, buffer, size);
    } else {
        length = copy_out(def ? def : "", def ? strlen(def) : 0, buffer, size);
    }
    free_lines(&file);
    return length;
}

long WritePrivateProfileString(const char *section, const char *key, const char *value,
                               const char *path)
{
    Lines file = read_lines(path);
    long header, key_line, section_end, at, i;
    char *name = unix_path(path), *entry, *previous;
    const char *eol = file.count > 0 && strstr(file.lines[0], "\r\n") ? "\r\n" : "\n";
    size_t need = strlen(section) + strlen(key) + strlen(value) + 16;
    FILE *f;

    find(&file, section, key, &header, &key_line, &section_end);
    entry = malloc(need);
    if (key_line >= 0 || header >= 0)
        snprintf(entry, need, "%s=%s%s", key, value, eol);
    else
        snprintf(entry, need, "[%s]%s%s=%s%s", section, eol, key, value, eol);
    if (key_line >= 0) {
        free(file.lines[key_line]);
        file.lines[key_line] = entry;
    } else {
        /* The key goes after the last line of its section, a new section after the file's last
           line, which may lack its end of line. */
        at = header >= 0 ? section_end : (long)file.count;
        previous = at > 0 ? file.lines[at - 1] : NULL;
        if (previous && previous[strlen(previous) - 1] != '\n') {
            file.lines[at - 1] = realloc(previous, strlen(previous) + 3);
            strcat(file.lines[at - 1], eol);
        }
        file.lines = realloc(file.lines, (file.count + 1) * sizeof(char *));
        for (i = (long)file.count; i > at; --i)
            file.lines[i] = file.lines[i - 1];
        file.lines[at] = entry;
        ++file.count;
    }

    f = fopen(name, "w");
    free(name);
    if (f) {
        for (i = 0; i < (long)file.count; ++i)
            fputs(file.lines[i], f);
        fclose(f);
    }
    free_lines(&file);
    return f != NULL;
}
