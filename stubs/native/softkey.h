/* Shared by the key-store stand-ins (cpro4.c, mespro.c, token.c): keys, requests and detached
 * signatures made with OpenSSL. EC P-256 keys with ECDSA stand in for GOST ones. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/bio.h>
#include <openssl/conf.h>
#include <openssl/evp.h>
#include <openssl/pem.h>
#include <openssl/pkcs7.h>
#include <openssl/x509.h>
#include <openssl/x509v3.h>

#define MAX_FIELDS 64

/* the subject and extensions of a request: extension names and values in OpenSSL config syntax */
typedef struct {
    int subjects, extensions;
    char subject_oid[MAX_FIELDS][128], subject_value[MAX_FIELDS][1024];
    char ext_name[MAX_FIELDS][128], ext_value[MAX_FIELDS][2048];
} request_fields;

static void fields_subject(request_fields *f, const char *oid, const char *value)
{
    if (f->subjects >= MAX_FIELDS) return;
    snprintf(f->subject_oid[f->subjects], 128, "%s", oid);
    snprintf(f->subject_value[f->subjects], 1024, "%s", value);
    f->subjects++;
}

static void fields_extension(request_fields *f, const char *name, const char *value)
{
    if (f->extensions >= MAX_FIELDS || !value || !*value) return;
    snprintf(f->ext_name[f->extensions], 128, "%s", name);
    snprintf(f->ext_value[f->extensions], 2048, "%s", value);
    f->extensions++;
}

static EVP_PKEY *key_generate(void)
{
    return EVP_EC_gen("P-256");
}

/* the key in PEM (PKCS#8), encrypted with the password */
static int key_save(const char *path, EVP_PKEY *key, const char *password)
{
    FILE *f = fopen(path, "wb");
    if (!f) return 0;
    int ok = PEM_write_PKCS8PrivateKey(f, key, EVP_aes_256_cbc(), NULL, 0, NULL, (void *)(password ? password : ""));
    fclose(f);
    return ok;
}

static EVP_PKEY *key_load(const char *path, const char *password)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    EVP_PKEY *key = PEM_read_PrivateKey(f, NULL, NULL, (void *)(password ? password : ""));
    fclose(f);
    return key;
}

static unsigned char *to_der(int (*encode)(void *, unsigned char **), void *object, int *length)
{
    unsigned char *der = NULL;
    *length = encode(object, &der);
    if (*length <= 0) return NULL;
    unsigned char *copy = malloc(*length);
    memcpy(copy, der, *length);
    OPENSSL_free(der);
    return copy;
}

/* a PKCS#10 request (DER, malloc'd) for the key, signed by it */
static unsigned char *request_make(EVP_PKEY *key, const request_fields *f, int *length)
{
    X509_REQ *req = X509_REQ_new();
    X509_NAME *name = X509_NAME_new();
    unsigned char *result = NULL;
    X509_REQ_set_version(req, 0);
    for (int i = 0; i < f->subjects; i++) {
        ASN1_OBJECT *obj = OBJ_txt2obj(f->subject_oid[i], 0);
        if (!obj) continue;
        X509_NAME_add_entry_by_OBJ(name, obj, MBSTRING_UTF8, (const unsigned char *)f->subject_value[i], -1, -1, 0);
        ASN1_OBJECT_free(obj);
    }
    X509_REQ_set_subject_name(req, name);
    X509_REQ_set_pubkey(req, key);
    STACK_OF(X509_EXTENSION) *exts = sk_X509_EXTENSION_new_null();
    X509V3_CTX ctx;
    X509V3_set_ctx(&ctx, NULL, NULL, req, NULL, 0);
    for (int i = 0; i < f->extensions; i++) {
        X509_EXTENSION *ext = X509V3_EXT_nconf(NULL, &ctx, f->ext_name[i], f->ext_value[i]);
        if (ext) sk_X509_EXTENSION_push(exts, ext);
    }
    if (sk_X509_EXTENSION_num(exts) > 0) X509_REQ_add_extensions(req, exts);
    sk_X509_EXTENSION_pop_free(exts, X509_EXTENSION_free);
    if (X509_REQ_sign(req, key, EVP_sha256()) > 0)
        result = to_der((int (*)(void *, unsigned char **))i2d_X509_REQ, req, length);
    X509_NAME_free(name);
    X509_REQ_free(req);
    return result;
}

/* a detached PKCS#7 signature (DER, malloc'd) of the data, by the key of the certificate */
static unsigned char *sign_detached(EVP_PKEY *key, X509 *cert, const unsigned char *data, size_t size,
                                    int with_certificate, int *length)
{
    BIO *in = BIO_new_mem_buf(data, (int)size);
    int flags = PKCS7_DETACHED | PKCS7_BINARY | (with_certificate ? 0 : PKCS7_NOCERTS);
    PKCS7 *p7 = PKCS7_sign(cert, key, NULL, in, flags);
    unsigned char *result = p7 ? to_der((int (*)(void *, unsigned char **))i2d_PKCS7, p7, length) : NULL;
    PKCS7_free(p7);
    BIO_free(in);
    return result;
}

static X509 *certificate_read(const unsigned char *data, size_t size)
{
    const unsigned char *p = data;
    X509 *cert = d2i_X509(NULL, &p, (long)size);
    if (!cert) {
        BIO *b = BIO_new_mem_buf(data, (int)size);
        cert = PEM_read_bio_X509(b, NULL, NULL, NULL);
        BIO_free(b);
    }
    return cert;
}

static unsigned char *file_read(const char *path, size_t *size)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    fseek(f, 0, SEEK_SET);
    unsigned char *data = malloc(n + 1);
    *size = fread(data, 1, n, f);
    data[*size] = 0;
    fclose(f);
    return data;
}

static int file_write(const char *path, const void *data, size_t size)
{
    FILE *f = fopen(path, "wb");
    if (!f) return 0;
    size_t n = fwrite(data, 1, size, f);
    fclose(f);
    return n == size;
}
