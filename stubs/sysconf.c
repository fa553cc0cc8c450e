/*
 * sysconf.c - stand-in for sysconf_10.dll / sysconf_11.dll, the native library of the
 * fire-alarm panel tools. This is a plain replacement written for running under Mono,
 * not the real library. Built twice from this source, as libsysconf_10.so and
 * libsysconf_11.so; each keeps its own loaded schema.
 *
 * Schema validation uses libxml2. Error results are malloc'ed NULL-terminated arrays of
 * malloc'ed strings, freed with releaseMEM.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <libxml/parser.h>
#include <libxml/tree.h>
#include <libxml/xmlschemas.h>

static xmlSchemaPtr schema = NULL;

typedef struct {
    char **items;
    size_t count;
} list_t;

/* Appends prefix + the first len bytes of text; the array stays NULL-terminated. */
static void list_add_n(list_t *l, const char *prefix, const char *text, size_t len)
{
    size_t plen = strlen(prefix);
    char **items = realloc(l->items, (l->count + 2) * sizeof(char *));
    char *s;
    if (items == NULL)
        return;
    l->items = items;
    l->items[l->count] = NULL;
    s = malloc(plen + len + 1);
    if (s == NULL)
        return;
    memcpy(s, prefix, plen);
    memcpy(s + plen, text, len);
    s[plen + len] = '\0';
    l->items[l->count++] = s;
    l->items[l->count] = NULL;
}

static void list_add(list_t *l, const char *prefix, const char *text)
{
    list_add_n(l, prefix, text, strlen(text));
}

/* Adds the pair "errmsg <message>", "XPATH: <path>"; the message loses trailing newlines. */
static void list_add_pair(list_t *l, const char *message, const char *path)
{
    size_t n;
    if (message == NULL)
        message = "unknown error";
    n = strlen(message);
    while (n > 0 && (message[n - 1] == '\n' || message[n - 1] == '\r'))
        n--;
    list_add_n(l, "errmsg ", message, n);
    list_add(l, "XPATH: ", path != NULL ? path : "");
}

static void on_error(void *data, xmlErrorPtr err)
{
    list_t *l = data;
    xmlChar *path = NULL;
    if (err->node != NULL)
        path = xmlGetNodePath((xmlNodePtr)err->node);
    list_add_pair(l, err->message, (const char *)path);
    xmlFree(path);
}

/* Reads a whole file into a NUL-terminated malloc'ed buffer; NULL on failure. */
static char *read_file(const char *path)
{
    FILE *f = fopen(path, "rb");
    char *buf = NULL;
    long size;
    if (f == NULL)
        return NULL;
    if (fseek(f, 0, SEEK_END) == 0 && (size = ftell(f)) >= 0 && fseek(f, 0, SEEK_SET) == 0) {
        buf = malloc((size_t)size + 1);
        if (buf != NULL && fread(buf, 1, (size_t)size, f) == (size_t)size) {
            buf[size] = '\0';
        } else {
            free(buf);
            buf = NULL;
        }
    }
    fclose(f);
    return buf;
}

int loadXSD(const char *path)
{
    xmlSchemaParserCtxtPtr ctxt;
    xmlSchemaPtr s;
    if (path == NULL || path[0] == '\0')
        return 1;
    ctxt = xmlSchemaNewParserCtxt(path);
    if (ctxt == NULL)
        return 2;
    s = xmlSchemaParse(ctxt);
    xmlSchemaFreeParserCtxt(ctxt);
    if (s == NULL)
        return 3;
    if (schema != NULL)
        xmlSchemaFree(schema);
    schema = s;
    return 0;
}

char **validateXML(const char *xml)
{
    list_t l = { NULL, 0 };
    xmlDocPtr doc;
    xmlSchemaValidCtxtPtr vctxt;
    if (schema == NULL) {
        list_add_pair(&l, "No schema loaded", "");
        return l.items;
    }
    if (xml == NULL)
        xml = "";
    xmlResetLastError();
    doc = xmlReadMemory(xml, (int)strlen(xml), "config.xml", NULL,
                        XML_PARSE_NONET | XML_PARSE_NOERROR | XML_PARSE_NOWARNING);
    if (doc == NULL) {
        xmlErrorPtr err = xmlGetLastError();
        list_add_pair(&l, err != NULL ? err->message : "Cannot parse XML", "");
        return l.items;
    }
    vctxt = xmlSchemaNewValidCtxt(schema);
    if (vctxt == NULL) {
        xmlFreeDoc(doc);
        list_add_pair(&l, "Cannot create validation context", "");
        return l.items;
    }
    xmlSchemaSetValidStructuredErrors(vctxt, on_error, &l);
    if (xmlSchemaValidateDoc(vctxt, doc) != 0 && l.count == 0)
        list_add_pair(&l, "Validation failed", "");
    xmlSchemaFreeValidCtxt(vctxt);
    xmlFreeDoc(doc);
    return l.items;
}

void releaseMEM(char **p)
{
    size_t i;
    if (p == NULL)
        return;
    for (i = 0; p[i] != NULL; i++)
        free(p[i]);
    free(p);
}

char **generateScript(const char *xsd, const char *xml, const char *templ, const char *lang,
                      const char *tzone, const char *script, int panel)
{
    list_t l = { NULL, 0 };
    char *text, *config, number[16];
    const char *p;
    FILE *out;
    int failed;
    (void)xsd;
    text = read_file(templ != NULL ? templ : "");
    if (text == NULL) {
        list_add(&l, "Cannot read template ", templ != NULL ? templ : "");
        return l.items;
    }
    if (xml == NULL || xml[0] == '\0')
        config = calloc(1, 1);
    else if ((config = read_file(xml)) == NULL)
        list_add(&l, "Cannot read configuration ", xml);
    out = config != NULL ? fopen(script != NULL ? script : "", "wb") : NULL;
    if (config != NULL && out == NULL)
        list_add(&l, "Cannot write script ", script != NULL ? script : "");
    if (out != NULL) {
        snprintf(number, sizeof number, "%d", panel);
        for (p = text; *p != '\0'; p++) {
            if (strncmp(p, "@PANEL@", 7) == 0) {
                fputs(number, out);
                p += 6;
            } else if (strncmp(p, "@LANGUAGE@", 10) == 0) {
                fputs(lang != NULL ? lang : "", out);
                p += 9;
            } else if (strncmp(p, "@TIMEZONE@", 10) == 0) {
                fputs(tzone != NULL ? tzone : "", out);
                p += 9;
            } else if (strncmp(p, "@CONFIG@", 8) == 0) {
                fputs(config, out);
                p += 7;
            } else {
                fputc(*p, out);
            }
        }
        failed = ferror(out);
        if (fclose(out) != 0 || failed)
            list_add(&l, "Cannot write script ", script);
    }
    free(config);
    free(text);
    return l.items;
}

int validateRule(const char *o, const char *a, const char *r, const char *s)
{
    char *stack;
    size_t depth = 0;
    int ok = 1;
    (void)o;
    (void)a;
    (void)s;
    if (r == NULL || r[0] == '\0')
        return 0;
    stack = malloc(strlen(r));
    if (stack == NULL)
        return 0;
    for (; *r != '\0' && ok; r++) {
        if (*r == '(' || *r == '[' || *r == '{')
            stack[depth++] = *r;
        else if (*r == ')')
            ok = depth > 0 && stack[--depth] == '(';
        else if (*r == ']')
            ok = depth > 0 && stack[--depth] == '[';
        else if (*r == '}')
            ok = depth > 0 && stack[--depth] == '{';
    }
    free(stack);
    return ok && depth == 0;
}
