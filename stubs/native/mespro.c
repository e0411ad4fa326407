/* Stand-in for mespro.dll, the Message-PRO library (src/CryptoProviders/MessagePro/Library.cs), with the
 * entry points MessageProCryptoProvider.cs calls. A PSE is a folder with its own files; keys are
 * password-protected PEM files whose passwords come through the callbacks; requests are built
 * from the DN and extension setters; signatures are detached PKCS#7 by the signer's certificate
 * file. VerifyDevelopersSign checks mespro.sig, the SHA-256 digest of the library file that the
 * stubs' build writes beside it. Return codes are the library's: 0 is success. */
#include "softkey.h"
#include <sys/stat.h>
#include <openssl/sha.h>

#define ERR_MEMORY 103
#define ERR_SIGNER_CERT 104
#define ERR_NO_KEY_FILE 106
#define ERR_KEY_READ 107
#define ERR_OUTPUT 114
#define ERR_SIGN 118

typedef int (*password_callback)(char *password, int max_length, int new_pass_or_access, void *reserved);

static password_callback password_fun, new_password_fun;
static request_fields fields;
static char key_usage[512];
static EVP_PKEY *signing_key;
static int insert_certificate = 1, last_error;

typedef struct { X509 *signer; } sign_ctx;

static void ask(password_callback fun, char *out, int size)
{
    int n = fun ? fun(out, size - 1, 0, NULL) : 0;
    out[n < 0 ? 0 : (n < size ? n : size - 1)] = 0;
}

static int fail(int code) { return last_error = code; }

void ClearBuffer(const char *buffer) { }
int GetMessageProLastError(void) { return last_error; }
int SetInputCodePage(int codepage) { return 0; }
int SetOutputCodePage(int codepage) { return 0; }
int SetCertificateRequestFlags(unsigned flags) { return 0; }
void SetKeysPasswordCallbackFun(password_callback fun) { password_fun = fun; }
void SetKeysNewPasswordCallbackFun(password_callback fun) { new_password_fun = fun; }
int SetNewKeysAlgorithm(const char *algorithm) { return 0; }
void FreeBuffer(void *p) { free(p); }

int PKCS7Init(const char *pse_path, int reserved) { last_error = 0; return 0; }

int PKCS7Final(void)
{
    EVP_PKEY_free(signing_key);
    signing_key = NULL;
    return 0;
}

/* ---- PSE folders ---- */
static const char *pse_files[] = { "rand.opq", "kek.opq", "masks.db3", "mk.db3" };

int PSE_Generation(const char *pse_path, int reserved, const char *password, unsigned flags)
{
    char path[2048];
    unsigned char random[64];
    mkdir(pse_path, 0700);
    for (int i = 0; i < 4; i++) {
        FILE *r = fopen("/dev/urandom", "rb");
        if (!r || fread(random, 1, sizeof random, r) != sizeof random) { if (r) fclose(r); return fail(ERR_OUTPUT); }
        fclose(r);
        snprintf(path, sizeof path, "%s/%s", pse_path, pse_files[i]);
        if (!file_write(path, random, sizeof random)) return fail(ERR_OUTPUT);
    }
    return 0;
}

int PSE_Copy(const char *pse_path, const char *password, const char *new_pse_path, unsigned flags)
{
    char from[2048], to[2048];
    size_t size;
    mkdir(new_pse_path, 0700);
    for (int i = 0; i < 4; i++) {
        snprintf(from, sizeof from, "%s/%s", pse_path, pse_files[i]);
        snprintf(to, sizeof to, "%s/%s", new_pse_path, pse_files[i]);
        unsigned char *data = file_read(from, &size);
        if (!data) continue;
        int ok = file_write(to, data, size);
        free(data);
        if (!ok) return fail(ERR_OUTPUT);
    }
    return 0;
}

/* ---- keys ---- */
int NewKeysGenerationEx(const char *pse_path, const char *pse_pass, const char *key_file, const char *key_pass, const char *req_file)
{
    char password[256];
    if (!key_file) return fail(ERR_NO_KEY_FILE);
    ask(new_password_fun, password, sizeof password);
    EVP_PKEY *key = key_generate();
    int ok = key && key_save(key_file, key, password);
    EVP_PKEY_free(key);
    OPENSSL_cleanse(password, sizeof password);
    return ok ? 0 : fail(ERR_OUTPUT);
}

int AddPSEPrivateKeyEx(const char *pse_path, const char *pse_pass, const char *key_path, const char *key_pass)
{
    EVP_PKEY *key = key_load(key_path, key_pass);
    if (!key) return fail(ERR_KEY_READ);
    EVP_PKEY_free(signing_key);
    signing_key = key;
    return 0;
}

int ChangePrivateKeyPasswordEx(const char *pse_path, const char *pse_pass, const char *key_path, const char *old_pass, const char *new_pass)
{
    EVP_PKEY *key = key_load(key_path, old_pass);
    if (!key) return fail(ERR_KEY_READ);
    int ok = key_save(key_path, key, new_pass);
    EVP_PKEY_free(key);
    return ok ? 0 : fail(ERR_OUTPUT);
}

int CertAndPSEPrivateKeyMatch(const char *cert_file, const char *pse_dir, const char *key_file)
{
    char password[256];
    size_t size;
    ask(password_fun, password, sizeof password);
    EVP_PKEY *key = key_load(key_file, password);
    OPENSSL_cleanse(password, sizeof password);
    unsigned char *pem = file_read(cert_file, &size);
    X509 *cert = pem ? certificate_read(pem, size) : NULL;
    int match = key && cert && X509_check_private_key(cert, key) == 1;
    X509_free(cert);
    free(pem);
    EVP_PKEY_free(key);
    return match;
}

/* ---- requests ---- */
void ResetDistinguishedName(void) { fields.subjects = 0; }

void ResetExtensions(void)
{
    fields.extensions = 0;
    key_usage[0] = 0;
}

int SetDistinguishedNameAttribute(const char *oid, const char *value)
{
    fields_subject(&fields, oid, value);
    return 0;
}

/* bits 1 digitalSignature, 2 nonRepudiation ... 256 decipherOnly */
int SetKeyUsage(int value, int critical)
{
    static const char *names[] = { "digitalSignature", "nonRepudiation", "keyEncipherment", "dataEncipherment",
        "keyAgreement", "keyCertSign", "cRLSign", "encipherOnly", "decipherOnly" };
    char list[512] = "";
    for (int i = 0; i < 9; i++)
        if (value & (1 << i)) { strcat(list, list[0] ? "," : ""); strcat(list, names[i]); }
    if (!list[0]) return 0;
    snprintf(key_usage, sizeof key_usage, "%s%s", critical ? "critical," : "", list);
    fields_extension(&fields, "keyUsage", key_usage);
    return 0;
}

static int add_to_list(const char *name, const char *oid, int critical)
{
    for (int i = 0; i < fields.extensions; i++)
        if (!strcmp(fields.ext_name[i], name)) {
            size_t n = strlen(fields.ext_value[i]);
            snprintf(fields.ext_value[i] + n, 2048 - n, ",%s", oid);
            return 0;
        }
    char value[256];
    snprintf(value, sizeof value, "%s%s", critical ? "critical," : "", oid);
    fields_extension(&fields, name, value);
    return 0;
}

int AddExtendedKeyUsage(const char *oid, int critical) { return add_to_list("extendedKeyUsage", oid, critical); }
int AddCertificatePolicy(const char *oid, int critical) { return add_to_list("certificatePolicies", oid, critical); }

int SetBasicConstraints(int ca, int critical)
{
    fields_extension(&fields, "basicConstraints", critical ? (ca ? "critical,CA:TRUE" : "critical,CA:FALSE") : (ca ? "CA:TRUE" : "CA:FALSE"));
    return 0;
}

/* subjectSignTool: the UTF8String "Message-PRO" */
int SetSubjectSignTool(void)
{
    fields_extension(&fields, "1.2.643.100.111", "ASN1:UTF8String:Message-PRO");
    return 0;
}

int MakePSECertificateRequest(const char *req_file, const char *req_key_pse, const char *req_key_file,
                              const char *sgn_key_pse, const char *sgn_key_file)
{
    char password[256];
    int length;
    ask(password_fun, password, sizeof password);
    EVP_PKEY *key = key_load(req_key_file, password);
    OPENSSL_cleanse(password, sizeof password);
    if (!key) return fail(ERR_KEY_READ);
    unsigned char *der = request_make(key, &fields, &length);
    EVP_PKEY_free(key);
    if (!der) return fail(ERR_SIGN);
    const unsigned char *p = der;
    X509_REQ *req = d2i_X509_REQ(NULL, &p, length);
    FILE *f = fopen(req_file, "wb");
    int ok = f && req && PEM_write_X509_REQ(f, req);
    if (f) fclose(f);
    X509_REQ_free(req);
    free(der);
    return ok ? 0 : fail(ERR_OUTPUT);
}

/* ---- signing ---- */
void *GetSignCTX(void) { return calloc(1, sizeof(sign_ctx)); }

void FreeSignCTX(sign_ctx *ctx)
{
    if (!ctx) return;
    X509_free(ctx->signer);
    free(ctx);
}

/* type 0: the signer's certificate file */
int AddSigner(sign_ctx *ctx, int type, const char *cert_file, void *param)
{
    size_t size;
    unsigned char *data = type == 0 ? file_read(cert_file, &size) : NULL;
    X509 *cert = data ? certificate_read(data, size) : NULL;
    free(data);
    if (!cert) return fail(ERR_SIGNER_CERT);
    X509_free(ctx->signer);
    ctx->signer = cert;
    return 0;
}

int AddCAFromBuffer(const unsigned char *buffer, int length)
{
    X509 *cert = certificate_read(buffer, length);
    X509_free(cert);
    return cert ? 0 : fail(6);
}

int AddCRLFromBuffer(const unsigned char *buffer, int length)
{
    const unsigned char *p = buffer;
    X509_CRL *crl = d2i_X509_CRL(NULL, &p, length);
    if (!crl) {
        BIO *b = BIO_new_mem_buf(buffer, length);
        crl = PEM_read_bio_X509_CRL(b, NULL, NULL, NULL);
        BIO_free(b);
    }
    X509_CRL_free(crl);
    return crl ? 0 : fail(3);
}

int InsertCertificateToSign(int insert) { insert_certificate = insert; return 0; }
int InsertSigningTimeToSign(int insert) { return 0; } /* PKCS7_sign always adds the signing time */

int SignBufferEx(sign_ctx *ctx, const unsigned char *in, int in_length, unsigned char **out, int *out_length, int detach)
{
    if (!signing_key) return fail(ERR_KEY_READ);
    if (!ctx || !ctx->signer) return fail(ERR_SIGNER_CERT);
    *out = sign_detached(signing_key, ctx->signer, in, in_length, insert_certificate, out_length);
    return *out ? 0 : fail(ERR_SIGN);
}

/* ---- the developer's signature of the library file ---- */
int VerifyDevelopersSign(const char *file, const unsigned char *sign, int length)
{
    size_t size;
    unsigned char digest[SHA256_DIGEST_LENGTH];
    unsigned char *data = file_read(file, &size);
    if (!data) return 0;
    SHA256(data, size, digest);
    free(data);
    return length == SHA256_DIGEST_LENGTH && memcmp(digest, sign, length) == 0;
}
