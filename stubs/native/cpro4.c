/* Stand-in for cpro4.dll, the CryptoPro CSP 4.0 bridge (CryptoProLib.cs). A container is a folder
 * (its name is the path): key.pem holds the password-protected key, cert.der the certificate.
 * Requests take their subject from the CSR data text (XML or JSON); signatures are detached
 * PKCS#7. The library remembers the password last proven for each container, as the CSP does
 * within a process, for the calls that take none. */
#include "softkey.h"
#include <dirent.h>
#include <sys/stat.h>
#include <unistd.h>

static char known_name[16][1024], known_password[16][256];
static int known;

static void remember(const char *name, const char *password)
{
    int i;
    for (i = 0; i < known && strcmp(known_name[i], name); i++);
    if (i == known) { if (known == 16) i = 0; else known++; }
    snprintf(known_name[i], 1024, "%s", name);
    snprintf(known_password[i], 256, "%s", password);
}

static const char *remembered(const char *name)
{
    for (int i = 0; i < known; i++)
        if (!strcmp(known_name[i], name)) return known_password[i];
    return "";
}

static void path_in(char *out, const char *container, const char *file)
{
    snprintf(out, 2048, "%s/%s", container, file);
}

static EVP_PKEY *open_key(const char *container, const char *password)
{
    char path[2048];
    path_in(path, container, "key.pem");
    return key_load(path, password);
}

void check_crypto_pro_version(void)
{
}

void nmh_generate_key_pair(const char *container, const char *password, const char *param_set, const char *algorithm)
{
    char path[2048];
    mkdir(container, 0700);
    EVP_PKEY *key = key_generate();
    path_in(path, container, "key.pem");
    if (key && key_save(path, key, password)) remember(container, password);
    EVP_PKEY_free(key);
}

int nmh_check_password(const char *container, const char *password)
{
    EVP_PKEY *key = open_key(container, password);
    if (key) remember(container, password);
    EVP_PKEY_free(key);
    return key != NULL;
}

void nmh_change_password(const char *container, const char *old_password, const char *new_password)
{
    char path[2048];
    EVP_PKEY *key = open_key(container, old_password);
    path_in(path, container, "key.pem");
    if (key && key_save(path, key, new_password)) remember(container, new_password);
    EVP_PKEY_free(key);
}

void nmh_store_certificate(const char *container, const unsigned char *cert, int length)
{
    char path[2048];
    path_in(path, container, "cert.der");
    file_write(path, cert, length);
}

void delete_container(const char *container)
{
    DIR *d = opendir(container);
    struct dirent *e;
    char path[2048];
    while (d && (e = readdir(d))) {
        if (e->d_name[0] == '.') continue;
        path_in(path, container, e->d_name);
        unlink(path);
    }
    if (d) closedir(d);
    rmdir(container);
}

void free_buffer(void *p)
{
    free(p);
}

/* ---- the subject of the CSR data: XML <Subject><OID><Key/><Value/></OID>... or JSON "Subject": {oid: value} ---- */
static void xml_text(const char *from, const char *to, char *out, size_t size)
{
    size_t o = 0;
    if (!strncmp(from, "<![CDATA[", 9)) {
        from += 9;
        const char *end = strstr(from, "]]>");
        if (end && end < to) to = end;
    }
    while (from < to && o + 1 < size) {
        if (*from == '&') {
            const char *names[] = { "&amp;", "&lt;", "&gt;", "&quot;", "&apos;" }, chars[] = "&<>\"'";
            int k;
            for (k = 0; k < 5 && strncmp(from, names[k], strlen(names[k])); k++);
            if (k < 5) { out[o++] = chars[k]; from += strlen(names[k]); continue; }
        }
        out[o++] = *from++;
    }
    out[o] = 0;
}

static int xml_element(const char *from, const char *to, const char *tag, char *out, size_t size)
{
    char open[64], close[64];
    snprintf(open, sizeof open, "<%s>", tag);
    snprintf(close, sizeof close, "</%s>", tag);
    const char *a = strstr(from, open), *b;
    if (!a || a > to) return 0;
    a += strlen(open);
    b = strstr(a, close);
    if (!b || b > to) return 0;
    xml_text(a, b, out, size);
    return 1;
}

static const char *json_string(const char *p, char *out, size_t size)
{
    size_t o = 0;
    while (*p && *p != '"') p++;
    if (*p != '"') return NULL;
    for (p++; *p && *p != '"'; p++) {
        unsigned c = (unsigned char)*p;
        if (c == '\\') {
            p++;
            switch (*p) {
            case 'n': c = '\n'; break;
            case 't': c = '\t'; break;
            case 'r': c = '\r'; break;
            case 'b': c = '\b'; break;
            case 'f': c = '\f'; break;
            case 'u': sscanf(p + 1, "%4x", &c); p += 4; break;
            default: c = (unsigned char)*p;
            }
            if (c >= 0x80) { /* to UTF-8 */
                if (c < 0x800 && o + 2 < size) { out[o++] = 0xC0 | (c >> 6); out[o++] = 0x80 | (c & 0x3F); }
                else if (o + 3 < size) { out[o++] = 0xE0 | (c >> 12); out[o++] = 0x80 | ((c >> 6) & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
                continue;
            }
        }
        if (o + 1 < size) out[o++] = (char)c;
    }
    out[o] = 0;
    return *p ? p + 1 : NULL;
}

static void subject_of(const char *csr_data, request_fields *f)
{
    const char *p;
    char key[128], value[1024];
    if ((p = strstr(csr_data, "<Subject")) != NULL) {
        const char *end = strstr(p, "</Subject>");
        if (!end) end = p + strlen(p);
        while ((p = strstr(p, "<OID>")) != NULL && p < end) {
            const char *close = strstr(p, "</OID>");
            if (!close || close > end) break;
            if (xml_element(p, close, "Key", key, sizeof key) && xml_element(p, close, "Value", value, sizeof value))
                fields_subject(f, key, value);
            p = close;
        }
    } else if ((p = strstr(csr_data, "\"Subject\"")) != NULL && (p = strchr(p + 9, '{')) != NULL) {
        for (p++;;) {
            while (*p == ' ' || *p == '\n' || *p == '\r' || *p == '\t' || *p == ',') p++;
            if (*p != '"') break;
            if (!(p = json_string(p, key, sizeof key))) break;
            if (!(p = json_string(p, value, sizeof value))) break;
            fields_subject(f, key, value);
        }
    }
}

void make_certificate_request(const char *container, const char *csr_data, unsigned char **out, int *length)
{
    request_fields fields = { 0 };
    EVP_PKEY *key = open_key(container, remembered(container));
    *out = NULL;
    *length = 0;
    if (!key) return;
    subject_of(csr_data ? csr_data : "", &fields);
    fields_extension(&fields, "keyUsage", "critical,digitalSignature,nonRepudiation");
    *out = request_make(key, &fields, length);
    EVP_PKEY_free(key);
}

void sign_data(const char *container, const char *password, const unsigned char *cert, int cert_length,
               const unsigned char *data, int data_length, unsigned char **out, int *length)
{
    EVP_PKEY *key = open_key(container, password);
    X509 *x509 = certificate_read(cert, cert_length);
    *out = NULL;
    *length = 0;
    if (key && x509) *out = sign_detached(key, x509, data, data_length, 1, length);
    X509_free(x509);
    EVP_PKEY_free(key);
}
