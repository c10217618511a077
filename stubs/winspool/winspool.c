/* Stand-in for the Windows spooler (winspool.drv): the calls that RawPrinterHelper makes. Each
 * RAW document's bytes go to one file in the spool folder, under the printer's name:
 * $WINSPOOL_DIR/<printer>/<document>-<pid>-<n>.prn. WINSPOOL_DIR defaults to /tmp/winspool; the
 * default printer, whose name is "" here, gets the folder "(default)". */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct { char *doc_name, *output_file, *data_type; } DOC_INFO_1A;
typedef struct { char folder[4096]; FILE *document; } Printer;

static const char *spool_dir(void)
{
    const char *dir = getenv("WINSPOOL_DIR");
    return dir && *dir ? dir : "/tmp/winspool";
}

int OpenPrinterA(const char *name, Printer **printer, void *defaults)
{
    (void)defaults;
    Printer *p = calloc(1, sizeof *p);
    if (!p)
        return 0;
    mkdir(spool_dir(), 0777);
    snprintf(p->folder, sizeof p->folder, "%s/%s", spool_dir(), name && *name ? name : "(default)");
    mkdir(p->folder, 0777);
    *printer = p;
    return 1;
}

int StartDocPrinterA(Printer *p, int level, DOC_INFO_1A *info)
{
    static int jobs;
    char path[8192];
    if (!p || level != 1 || p->document)
        return 0;
    snprintf(path, sizeof path, "%s/%s-%d-%d.prn", p->folder,
             info && info->doc_name ? info->doc_name : "document", (int)getpid(), ++jobs);
    p->document = fopen(path, "wb");
    return p->document ? jobs : 0;
}

int StartPagePrinter(Printer *p) { return p && p->document; }
int EndPagePrinter(Printer *p) { return p && p->document; }

int WritePrinter(Printer *p, const void *bytes, int count, int *written)
{
    *written = 0;
    if (!p || !p->document)
        return 0;
    *written = (int)fwrite(bytes, 1, (size_t)count, p->document);
    return *written == count;
}

int EndDocPrinter(Printer *p)
{
    if (!p || !p->document)
        return 0;
    int ok = fclose(p->document) == 0;
    p->document = NULL;
    return ok;
}

int ClosePrinter(Printer *p)
{
    if (!p)
        return 0;
    if (p->document)
        fclose(p->document);
    free(p);
    return 1;
}
