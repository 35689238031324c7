/*
 * Stand-in for the Windows spooler's winspool.drv (what TecGaveta calls): exports OpenPrinterW,
 * StartDocPrinterW, WritePrinter, EndDocPrinter and ClosePrinter. Each printer is a file named
 * after it in the spool folder given by WINSPOOL_COLA (default /tmp/winspool); a job's bytes are
 * appended to it when the job ends. Strings arrive as UTF-16 (Windows' wchar_t).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct {
    char ruta[4096];
    unsigned char *datos;
    size_t largo;
    int abierto;
} Impresora;

typedef struct { uint16_t *pDocName, *pOutputFile, *pDataType; } DocInfo1;

static void a_utf8(const uint16_t *w, char *sal, size_t max) {
    size_t n = 0;
    for (; w && *w && n + 4 < max; w++) {
        unsigned c = *w;
        if (c < 0x80) sal[n++] = (char)c;
        else if (c < 0x800) { sal[n++] = 0xC0 | (c >> 6); sal[n++] = 0x80 | (c & 0x3F); }
        else { sal[n++] = 0xE0 | (c >> 12); sal[n++] = 0x80 | ((c >> 6) & 0x3F); sal[n++] = 0x80 | (c & 0x3F); }
    }
    sal[n] = 0;
}

int OpenPrinterW(const uint16_t *nombre, Impresora **h, void *defaults) {
    char n[1024];
    const char *cola = getenv("WINSPOOL_COLA");
    struct stat st;
    (void)defaults;
    if (!cola || !*cola) cola = "/tmp/winspool";
    a_utf8(nombre, n, sizeof n);
    if (!*n || strchr(n, '/') || stat(cola, &st) != 0 || !S_ISDIR(st.st_mode)) return 0;
    *h = calloc(1, sizeof(Impresora));
    snprintf((*h)->ruta, sizeof (*h)->ruta, "%s/%s", cola, n);
    return 1;
}

int StartDocPrinterW(Impresora *h, int nivel, DocInfo1 *info) {
    (void)info;
    if (!h || nivel != 1 || h->abierto) return 0;
    h->abierto = 1;
    h->largo = 0;
    return 1;
}

int WritePrinter(Impresora *h, const void *bytes, int cuenta, int *escritos) {
    if (!h || !h->abierto || cuenta < 0) return 0;
    h->datos = realloc(h->datos, h->largo + cuenta);
    memcpy(h->datos + h->largo, bytes, cuenta);
    h->largo += cuenta;
    *escritos = cuenta;
    return 1;
}

int EndDocPrinter(Impresora *h) {
    FILE *f;
    if (!h || !h->abierto) return 0;
    h->abierto = 0;
    f = fopen(h->ruta, "ab");
    if (!f) return 0;
    fwrite(h->datos, 1, h->largo, f);
    fclose(f);
    return 1;
}

int ClosePrinter(Impresora *h) {
    if (!h) return 0;
    free(h->datos);
    free(h);
    return 1;
}
