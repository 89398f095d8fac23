/* Stand-in for kernel32.dll's private-profile functions (INI files), which exist only on
 * Windows; built into libkernel32stub.so with the other kernel32*.c files here. They really
 * read and write the file: "[section]" lines, "key=value" lines, ';' comments; names compare
 * without regard to case; strings are UTF-8, as Mono passes them on Linux. Every call reads the
 * file again and every write rewrites it, under one lock for the process. */
#include <ctype.h>
#include <errno.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static pthread_mutex_t profile_lock = PTHREAD_MUTEX_INITIALIZER;

typedef struct {
    char **lines;
    int count;
} Profile;

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s))
        s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
        *--end = '\0';
    return s;
}

static void add_line(Profile *p, int at, const char *text)
{
    p->lines = realloc(p->lines, (p->count + 1) * sizeof(char *));
    memmove(p->lines + at + 1, p->lines + at, (p->count - at) * sizeof(char *));
    p->lines[at] = strdup(text);
    p->count++;
}

static void remove_line(Profile *p, int at)
{
    free(p->lines[at]);
    memmove(p->lines + at, p->lines + at + 1, (p->count - at - 1) * sizeof(char *));
    p->count--;
}

/* A missing file reads as empty. */
static void load(Profile *p, const char *file)
{
    char buf[32768];
    FILE *f = fopen(file, "r");
    p->lines = NULL;
    p->count = 0;
    if (f == NULL)
        return;
    while (fgets(buf, sizeof buf, f) != NULL) {
        buf[strcspn(buf, "\r\n")] = '\0';
        add_line(p, p->count, buf);
    }
    fclose(f);
}

static int save(Profile *p, const char *file)
{
    int i;
    FILE *f = fopen(file, "w");
    if (f == NULL)
        return 0;
    for (i = 0; i < p->count; i++)
        fprintf(f, "%s\n", p->lines[i]);
    return fclose(f) == 0;
}

static void release(Profile *p)
{
    while (p->count > 0)
        remove_line(p, p->count - 1);
    free(p->lines);
}

/* The section's name if the line is a section header, else NULL; uses scratch. */
static char *section_name(const char *line, char *scratch, size_t size)
{
    char *s, *close;
    snprintf(scratch, size, "%s", line);
    s = trim(scratch);
    if (*s != '[' || (close = strchr(s, ']')) == NULL)
        return NULL;
    *close = '\0';
    return trim(s + 1);
}

/* The key of a "key=value" line, and its value in *value, else NULL; uses scratch. */
static char *key_of(const char *line, char *scratch, size_t size, char **value)
{
    char *s, *eq;
    snprintf(scratch, size, "%s", line);
    s = trim(scratch);
    if (*s == ';' || *s == '[' || (eq = strchr(s, '=')) == NULL)
        return NULL;
    *eq = '\0';
    if (value != NULL)
        *value = trim(eq + 1);
    return trim(s);
}

/* Index of the section's header line, or -1; *end gets the index after its last line. */
static int find_section(Profile *p, const char *app, int *end)
{
    char scratch[32768];
    int i, start = -1;
    for (i = 0; i < p->count; i++) {
        char *name = section_name(p->lines[i], scratch, sizeof scratch);
        if (name == NULL)
            continue;
        if (start >= 0)
            break;
        if (strcasecmp(name, app) == 0)
            start = i;
    }
    *end = i;
    return start;
}

static int find_key(Profile *p, int start, int end, const char *key, char *scratch, size_t size, char **value)
{
    int i;
    for (i = start + 1; i < end; i++) {
        char *k = key_of(p->lines[i], scratch, size, value);
        if (k != NULL && strcasecmp(k, key) == 0)
            return i;
    }
    return -1;
}

/* Copies a string into a list of NUL-terminated strings ending with an extra NUL; returns the
 * new used length, or -1 when the buffer is full. */
static int append_item(char *buf, unsigned int size, unsigned int used, const char *item)
{
    size_t len = strlen(item);
    if (used + len + 2 > size)
        return -1;
    memcpy(buf + used, item, len + 1);
    buf[used + len + 1] = '\0';
    return (int)(used + len + 1);
}

/* Returns the number of characters copied, without the final NUL. */
static unsigned int copy_list(char *buf, unsigned int size, char **items, int count)
{
    unsigned int used = 0;
    int i, next;
    if (size < 2) {
        if (size == 1)
            buf[0] = '\0';
        return 0;
    }
    buf[0] = buf[1] = '\0';
    for (i = 0; i < count; i++) {
        if ((next = append_item(buf, size, used, items[i])) < 0)
            return size - 2;
        used = (unsigned int)next;
    }
    return used;
}

unsigned int GetPrivateProfileString(const char *app, const char *key, const char *def,
                                     char *buf, unsigned int size, const char *file)
{
    Profile p;
    char scratch[32768];
    char *value = NULL;
    char **items;
    int start, end, i, n = 0;
    unsigned int result;

    if (buf == NULL || size == 0)
        return 0;
    pthread_mutex_lock(&profile_lock);
    load(&p, file);
    items = malloc((p.count + 1) * sizeof(char *));
    if (app == NULL) {
        for (i = 0; i < p.count; i++) {
            char *name = section_name(p.lines[i], scratch, sizeof scratch);
            if (name != NULL)
                items[n++] = strdup(name);
        }
        result = copy_list(buf, size, items, n);
    } else if ((start = find_section(&p, app, &end)) >= 0 && key == NULL) {
        for (i = start + 1; i < end; i++) {
            char *k = key_of(p.lines[i], scratch, sizeof scratch, NULL);
            if (k != NULL)
                items[n++] = strdup(k);
        }
        result = copy_list(buf, size, items, n);
    } else if (key == NULL) {
        result = copy_list(buf, size, items, 0);
    } else {
        if (start < 0 || find_key(&p, start, end, key, scratch, sizeof scratch, &value) < 0) {
            snprintf(scratch, sizeof scratch, "%s", def != NULL ? def : "");
            value = trim(scratch);
        }
        snprintf(buf, size, "%s", value);
        result = (unsigned int)strlen(buf);
    }
    for (i = 0; i < n; i++)
        free(items[i]);
    free(items);
    release(&p);
    pthread_mutex_unlock(&profile_lock);
    return result;
}

int GetPrivateProfileInt(const char *app, const char *key, int def, const char *file)
{
    char buf[64];
    if (GetPrivateProfileString(app, key, "", buf, sizeof buf, file) == 0)
        return def;
    return (int)strtol(buf, NULL, 10);
}

/* The section's "key=value" lines. */
unsigned int GetPrivateProfileSection(const char *app, char *buf, unsigned int size, const char *file)
{
    Profile p;
    char scratch[32768];
    char **items;
    int start, end, i, n = 0;
    unsigned int result;

    if (buf == NULL)
        return 0;
    pthread_mutex_lock(&profile_lock);
    load(&p, file);
    items = malloc((p.count + 1) * sizeof(char *));
    if ((start = find_section(&p, app, &end)) >= 0) {
        for (i = start + 1; i < end; i++) {
            char *value;
            char *k = key_of(p.lines[i], scratch, sizeof scratch, &value);
            if (k != NULL) {
                items[n] = malloc(strlen(k) + strlen(value) + 2);
                sprintf(items[n++], "%s=%s", k, value);
            }
        }
    }
    result = copy_list(buf, size, items, n);
    for (i = 0; i < n; i++)
        free(items[i]);
    free(items);
    release(&p);
    pthread_mutex_unlock(&profile_lock);
    return result;
}

unsigned int GetPrivateProfileSectionNames(char *buf, unsigned int size, const char *file)
{
    return GetPrivateProfileString(NULL, NULL, NULL, buf, size, file);
}

/* Sets the key; a NULL value deletes the key, a NULL key the whole section. Returns nonzero on
 * success; on failure errno tells why. */
int WritePrivateProfileString(const char *app, const char *key, const char *value, const char *file)
{
    Profile p;
    char scratch[32768];
    int start, end, at, ok = 1;

    if (app == NULL) {
        errno = EINVAL;
        return 0;
    }
    pthread_mutex_lock(&profile_lock);
    load(&p, file);
    start = find_section(&p, app, &end);
    if (key == NULL) {
        if (start >= 0)
            while (end-- > start)
                remove_line(&p, start);
    } else if (start >= 0 && (at = find_key(&p, start, end, key, scratch, sizeof scratch, NULL)) >= 0) {
        remove_line(&p, at);
        if (value != NULL) {
            snprintf(scratch, sizeof scratch, "%s=%s", key, value);
            add_line(&p, at, scratch);
        }
    } else if (value != NULL) {
        if (start < 0) {
            snprintf(scratch, sizeof scratch, "[%s]", app);
            add_line(&p, p.count, scratch);
            end = p.count;
        }
        /* After the section's last non-blank line. */
        while (end > 0 && *trim(strcpy(scratch, p.lines[end - 1])) == '\0')
            end--;
        snprintf(scratch, sizeof scratch, "%s=%s", key, value);
        add_line(&p, end, scratch);
    }
    ok = save(&p, file);
    release(&p);
    pthread_mutex_unlock(&profile_lock);
    return ok;
}
