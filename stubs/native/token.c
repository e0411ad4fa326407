/* Stand-in for the PKCS#11 modules of the tokens (rtPKCS11ECP for Rutoken ECP 2, jcPKCS11-2 for
 * JaCarta-2): one source, built as each module with MODEL set to the token family it serves.
 * A token is a folder in $GARDELIX_TOKEN_DIR named by its serial: plugging it in is creating the
 * folder, pulling it out is removing it. The folder holds "model" (the token model, for example
 * "Rutoken ECP" or "JaCarta"), "pin" (the user PIN, 12345678 when missing), "firmware" (major.minor,
 * 32.1 when missing) and objects/, one file per object with its attributes. EC P-256 keys with
 * ECDSA stand in for GOST keys; mechanisms and attribute numbers are kept as the caller sends them.
 * Besides the standard C_ functions the callers use, the module has the vendor extension functions
 * C_EX_CreateCSR, C_EX_PKCS7Sign, C_EX_FreeBuffer and C_EX_GetReaderSerial. */
#include "softkey.h"
#include <dirent.h>
#include <errno.h>
#include <sys/stat.h>
#include <unistd.h>
#include <p11-kit/pkcs11.h>

#ifndef MODEL
#define MODEL "Rutoken ECP"
#endif

#define MAX_SLOTS 32
#define MAX_SESSIONS 64
#define MAX_FOUND 256
#define CKA_KEY_DATA (CKA_VENDOR_DEFINED | 0x4B455944UL) /* the key material of a key object, never read out */

static char slot_serial[MAX_SLOTS][64];
static int slots, logged_in[MAX_SLOTS];

typedef struct {
    int used, slot;
    CK_FLAGS flags;
    CK_OBJECT_HANDLE found[MAX_FOUND];
    int found_count, found_pos;
} session_t;
static session_t sessions[MAX_SESSIONS];

/* ---- token folders ---- */
static const char *token_dir(void)
{
    const char *d = getenv("GARDELIX_TOKEN_DIR");
    return d ? d : "/nonexistent";
}

static int token_file(int slot, const char *name, char *out, size_t size)
{
    return snprintf(out, size, "%s/%s/%s", token_dir(), slot_serial[slot], name) < (int)size;
}

static int read_text(int slot, const char *name, char *out, size_t size, const char *fallback)
{
    char path[1024];
    token_file(slot, name, path, sizeof path);
    FILE *f = fopen(path, "r");
    snprintf(out, size, "%s", fallback);
    if (!f) return 0;
    if (!fgets(out, (int)size, f)) snprintf(out, size, "%s", fallback);
    fclose(f);
    out[strcspn(out, "\r\n")] = 0;
    return 1;
}

static int present(int slot)
{
    char path[1024], model[64];
    if (slot < 0 || slot >= slots) return 0;
    token_file(slot, "", path, sizeof path);
    struct stat st;
    if (stat(path, &st) != 0) return 0;
    read_text(slot, "model", model, sizeof model, "");
    return strncmp(model, MODEL, strlen(MODEL)) == 0;
}

static int slot_of(const char *serial)
{
    for (int i = 0; i < slots; i++)
        if (!strcmp(slot_serial[i], serial)) return i;
    if (slots == MAX_SLOTS) return -1;
    snprintf(slot_serial[slots], 64, "%s", serial);
    return slots++;
}

/* ---- objects: objects/N holds (type, length, value) records ---- */
typedef struct { CK_ATTRIBUTE_TYPE type; CK_ULONG len; unsigned char *value; } attr_t;
typedef struct { int count; attr_t a[64]; } object_t;

#define HANDLE(slot, n) ((CK_OBJECT_HANDLE)(((slot) + 1) << 20 | (n)))
#define HANDLE_SLOT(h) ((int)((h) >> 20) - 1)
#define HANDLE_NUMBER(h) ((int)((h) & 0xFFFFF))

static void object_free(object_t *o)
{
    for (int i = 0; i < o->count; i++) free(o->a[i].value);
    o->count = 0;
}

static int object_path(CK_OBJECT_HANDLE h, char *out, size_t size)
{
    char name[64];
    snprintf(name, sizeof name, "objects/%d", HANDLE_NUMBER(h));
    return token_file(HANDLE_SLOT(h), name, out, size);
}

static int object_load(CK_OBJECT_HANDLE h, object_t *o)
{
    char path[1024];
    size_t size, pos = 0;
    o->count = 0;
    object_path(h, path, sizeof path);
    unsigned char *data = file_read(path, &size);
    if (!data) return 0;
    while (pos + 2 * sizeof(CK_ULONG) <= size && o->count < 64) {
        attr_t *a = &o->a[o->count++];
        memcpy(&a->type, data + pos, sizeof(CK_ULONG));
        memcpy(&a->len, data + pos + sizeof(CK_ULONG), sizeof(CK_ULONG));
        pos += 2 * sizeof(CK_ULONG);
        a->value = malloc(a->len + 1);
        memcpy(a->value, data + pos, a->len);
        pos += a->len;
    }
    free(data);
    return 1;
}

static int object_save(CK_OBJECT_HANDLE h, const object_t *o)
{
    char path[1024];
    size_t size = 0;
    for (int i = 0; i < o->count; i++) size += 2 * sizeof(CK_ULONG) + o->a[i].len;
    unsigned char *data = malloc(size + 1), *p = data;
    for (int i = 0; i < o->count; i++) {
        memcpy(p, &o->a[i].type, sizeof(CK_ULONG));
        memcpy(p + sizeof(CK_ULONG), &o->a[i].len, sizeof(CK_ULONG));
        memcpy(p + 2 * sizeof(CK_ULONG), o->a[i].value, o->a[i].len);
        p += 2 * sizeof(CK_ULONG) + o->a[i].len;
    }
    token_file(HANDLE_SLOT(h), "objects", path, sizeof path);
    mkdir(path, 0700);
    object_path(h, path, sizeof path);
    int ok = file_write(path, data, size);
    free(data);
    return ok;
}

static attr_t *object_get(object_t *o, CK_ATTRIBUTE_TYPE type)
{
    for (int i = 0; i < o->count; i++)
        if (o->a[i].type == type) return &o->a[i];
    return NULL;
}

static void object_set(object_t *o, CK_ATTRIBUTE_TYPE type, const void *value, CK_ULONG len)
{
    attr_t *a = object_get(o, type);
    if (!a) {
        if (o->count == 64) return;
        a = &o->a[o->count++];
        a->type = type;
    } else free(a->value);
    a->value = malloc(len + 1);
    memcpy(a->value, value, len);
    a->len = len;
}

static void object_set_ulong(object_t *o, CK_ATTRIBUTE_TYPE type, CK_ULONG value) { object_set(o, type, &value, sizeof value); }
static void object_set_bool(object_t *o, CK_ATTRIBUTE_TYPE type, CK_BBOOL value) { object_set(o, type, &value, 1); }

static int object_is_private(object_t *o)
{
    attr_t *a = object_get(o, CKA_PRIVATE);
    return a && a->len == 1 && a->value[0];
}

/* the next free object number of the token */
static CK_OBJECT_HANDLE object_new(int slot)
{
    char path[1024];
    int n = 1;
    for (;; n++) {
        object_path(HANDLE(slot, n), path, sizeof path);
        if (access(path, F_OK) != 0) return HANDLE(slot, n);
    }
}

/* ---- sessions ---- */
static session_t *session_of(CK_SESSION_HANDLE h)
{
    if (h < 1 || h > MAX_SESSIONS || !sessions[h - 1].used) return NULL;
    return &sessions[h - 1];
}

#define SESSION(s, h) \
    session_t *s = session_of(h); \
    if (!s) return CKR_SESSION_HANDLE_INVALID; \
    if (!present(s->slot)) { s->used = 0; return CKR_SESSION_HANDLE_INVALID; }

static int object_visible(session_t *s, CK_OBJECT_HANDLE h, object_t *o)
{
    if (HANDLE_SLOT(h) != s->slot || !object_load(h, o)) return 0;
    if (object_is_private(o) && !logged_in[s->slot]) { object_free(o); return 0; }
    return 1;
}

/* ---- general ---- */
CK_RV C_Initialize(void *args) { return CKR_OK; }
CK_RV C_Finalize(void *reserved) { return CKR_OK; }

static void pad(unsigned char *field, size_t size, const char *text)
{
    memset(field, ' ', size);
    memcpy(field, text, strlen(text) < size ? strlen(text) : size);
}

CK_RV C_GetSlotList(CK_BBOOL token_present, CK_SLOT_ID_PTR list, CK_ULONG_PTR count)
{
    CK_SLOT_ID found[MAX_SLOTS];
    CK_ULONG n = 0;
    DIR *d = opendir(token_dir());
    struct dirent *e;
    while (d && (e = readdir(d))) {
        if (e->d_name[0] == '.') continue;
        int slot = slot_of(e->d_name);
        if (slot >= 0 && present(slot)) found[n++] = slot;
    }
    if (d) closedir(d);
    if (list) {
        if (*count < n) { *count = n; return CKR_BUFFER_TOO_SMALL; }
        memcpy(list, found, n * sizeof(CK_SLOT_ID));
    }
    *count = n;
    return CKR_OK;
}

CK_RV C_GetSlotInfo(CK_SLOT_ID slot, CK_SLOT_INFO_PTR info)
{
    char text[128];
    if ((int)slot >= slots) return CKR_SLOT_ID_INVALID;
    memset(info, 0, sizeof *info);
    snprintf(text, sizeof text, "%s reader %lu", MODEL, (unsigned long)slot);
    pad(info->slotDescription, sizeof info->slotDescription, text);
    pad(info->manufacturerID, sizeof info->manufacturerID, "GARDELIX stand-in");
    info->flags = CKF_REMOVABLE_DEVICE | CKF_HW_SLOT | (present((int)slot) ? CKF_TOKEN_PRESENT : 0);
    return CKR_OK;
}

CK_RV C_GetTokenInfo(CK_SLOT_ID slot, CK_TOKEN_INFO_PTR info)
{
    char model[64], firmware[32], label[64];
    int major = 32, minor = 1;
    if (!present((int)slot)) return CKR_TOKEN_NOT_PRESENT;
    read_text((int)slot, "model", model, sizeof model, MODEL);
    read_text((int)slot, "firmware", firmware, sizeof firmware, "32.1");
    sscanf(firmware, "%d.%d", &major, &minor);
    memset(info, 0, sizeof *info);
    snprintf(label, sizeof label, "%s %s", model, slot_serial[slot]);
    pad(info->label, sizeof info->label, label);
    pad(info->manufacturerID, sizeof info->manufacturerID, "GARDELIX stand-in");
    pad(info->model, sizeof info->model, model);
    pad(info->serialNumber, sizeof info->serialNumber, slot_serial[slot]);
    info->flags = CKF_RNG | CKF_LOGIN_REQUIRED | CKF_USER_PIN_INITIALIZED | CKF_TOKEN_INITIALIZED;
    info->ulMaxSessionCount = MAX_SESSIONS;
    info->ulMaxRwSessionCount = MAX_SESSIONS;
    info->ulMaxPinLen = 32;
    info->ulMinPinLen = 4;
    info->ulTotalPublicMemory = info->ulFreePublicMemory = 65536;
    info->ulTotalPrivateMemory = info->ulFreePrivateMemory = 65536;
    info->hardwareVersion.major = 1;
    info->firmwareVersion.major = (unsigned char)major;
    info->firmwareVersion.minor = (unsigned char)minor;
    return CKR_OK;
}

CK_RV C_OpenSession(CK_SLOT_ID slot, CK_FLAGS flags, void *app, CK_NOTIFY notify, CK_SESSION_HANDLE_PTR session)
{
    if (!present((int)slot)) return CKR_TOKEN_NOT_PRESENT;
    for (int i = 0; i < MAX_SESSIONS; i++)
        if (!sessions[i].used) {
            memset(&sessions[i], 0, sizeof sessions[i]);
            sessions[i].used = 1;
            sessions[i].slot = (int)slot;
            sessions[i].flags = flags;
            *session = i + 1;
            return CKR_OK;
        }
    return CKR_SESSION_COUNT;
}

CK_RV C_CloseSession(CK_SESSION_HANDLE h)
{
    session_t *s = session_of(h);
    if (!s) return CKR_SESSION_HANDLE_INVALID;
    s->used = 0;
    for (int i = 0; i < MAX_SESSIONS; i++)
        if (sessions[i].used && sessions[i].slot == s->slot) return CKR_OK;
    logged_in[s->slot] = 0; /* the last session of the token logs out */
    return CKR_OK;
}

CK_RV C_GetSessionInfo(CK_SESSION_HANDLE h, CK_SESSION_INFO_PTR info)
{
    SESSION(s, h);
    memset(info, 0, sizeof *info);
    info->slotID = s->slot;
    info->flags = s->flags;
    info->state = logged_in[s->slot] ? CKS_RW_USER_FUNCTIONS : CKS_RW_PUBLIC_SESSION;
    return CKR_OK;
}

CK_RV C_Login(CK_SESSION_HANDLE h, CK_USER_TYPE user, CK_UTF8CHAR_PTR pin, CK_ULONG len)
{
    char expected[64];
    SESSION(s, h);
    if (logged_in[s->slot]) return CKR_USER_ALREADY_LOGGED_IN;
    read_text(s->slot, "pin", expected, sizeof expected, "12345678");
    if (strlen(expected) != len || memcmp(expected, pin, len) != 0) return CKR_PIN_INCORRECT;
    logged_in[s->slot] = 1;
    return CKR_OK;
}

CK_RV C_Logout(CK_SESSION_HANDLE h)
{
    SESSION(s, h);
    if (!logged_in[s->slot]) return CKR_USER_NOT_LOGGED_IN;
    logged_in[s->slot] = 0;
    return CKR_OK;
}

CK_RV C_SetPIN(CK_SESSION_HANDLE h, CK_UTF8CHAR_PTR old_pin, CK_ULONG old_len, CK_UTF8CHAR_PTR new_pin, CK_ULONG new_len)
{
    char expected[64], path[1024];
    SESSION(s, h);
    read_text(s->slot, "pin", expected, sizeof expected, "12345678");
    if (strlen(expected) != old_len || memcmp(expected, old_pin, old_len) != 0) return CKR_PIN_INCORRECT;
    if (new_len < 4 || new_len > 32) return CKR_PIN_LEN_RANGE;
    token_file(s->slot, "pin", path, sizeof path);
    return file_write(path, new_pin, new_len) ? CKR_OK : CKR_DEVICE_ERROR;
}

/* ---- objects ---- */
static void template_apply(object_t *o, CK_ATTRIBUTE_PTR t, CK_ULONG n)
{
    for (CK_ULONG i = 0; i < n; i++) object_set(o, t[i].type, t[i].pValue, t[i].ulValueLen);
}

CK_RV C_CreateObject(CK_SESSION_HANDLE h, CK_ATTRIBUTE_PTR t, CK_ULONG n, CK_OBJECT_HANDLE_PTR out)
{
    object_t o = { 0 };
    SESSION(s, h);
    template_apply(&o, t, n);
    if (object_is_private(&o) && !logged_in[s->slot]) { object_free(&o); return CKR_USER_NOT_LOGGED_IN; }
    *out = object_new(s->slot);
    int ok = object_save(*out, &o);
    object_free(&o);
    return ok ? CKR_OK : CKR_DEVICE_MEMORY;
}

CK_RV C_DestroyObject(CK_SESSION_HANDLE h, CK_OBJECT_HANDLE obj)
{
    object_t o;
    char path[1024];
    SESSION(s, h);
    if (!object_visible(s, obj, &o)) return CKR_OBJECT_HANDLE_INVALID;
    object_free(&o);
    object_path(obj, path, sizeof path);
    return unlink(path) == 0 ? CKR_OK : CKR_DEVICE_ERROR;
}

CK_RV C_GetAttributeValue(CK_SESSION_HANDLE h, CK_OBJECT_HANDLE obj, CK_ATTRIBUTE_PTR t, CK_ULONG n)
{
    object_t o;
    CK_RV rv = CKR_OK;
    SESSION(s, h);
    if (!object_visible(s, obj, &o)) return CKR_OBJECT_HANDLE_INVALID;
    for (CK_ULONG i = 0; i < n; i++) {
        attr_t *a = object_get(&o, t[i].type);
        if (!a || t[i].type == CKA_KEY_DATA) {
            t[i].ulValueLen = CK_UNAVAILABLE_INFORMATION;
            rv = a ? CKR_ATTRIBUTE_SENSITIVE : CKR_ATTRIBUTE_TYPE_INVALID;
        } else if (!t[i].pValue) t[i].ulValueLen = a->len;
        else if (t[i].ulValueLen < a->len) { t[i].ulValueLen = CK_UNAVAILABLE_INFORMATION; rv = CKR_BUFFER_TOO_SMALL; }
        else { memcpy(t[i].pValue, a->value, a->len); t[i].ulValueLen = a->len; }
    }
    object_free(&o);
    return rv;
}

CK_RV C_SetAttributeValue(CK_SESSION_HANDLE h, CK_OBJECT_HANDLE obj, CK_ATTRIBUTE_PTR t, CK_ULONG n)
{
    object_t o;
    SESSION(s, h);
    if (!object_visible(s, obj, &o)) return CKR_OBJECT_HANDLE_INVALID;
    template_apply(&o, t, n);
    int ok = object_save(obj, &o);
    object_free(&o);
    return ok ? CKR_OK : CKR_DEVICE_ERROR;
}

CK_RV C_FindObjectsInit(CK_SESSION_HANDLE h, CK_ATTRIBUTE_PTR t, CK_ULONG n)
{
    char path[1024];
    SESSION(s, h);
    s->found_count = s->found_pos = 0;
    token_file(s->slot, "objects", path, sizeof path);
    DIR *d = opendir(path);
    struct dirent *e;
    while (d && (e = readdir(d)) && s->found_count < MAX_FOUND) {
        if (e->d_name[0] == '.') continue;
        CK_OBJECT_HANDLE obj = HANDLE(s->slot, atoi(e->d_name));
        object_t o;
        if (!object_visible(s, obj, &o)) continue;
        int match = 1;
        for (CK_ULONG i = 0; i < n && match; i++) {
            attr_t *a = object_get(&o, t[i].type);
            match = a && a->len == t[i].ulValueLen && memcmp(a->value, t[i].pValue, a->len) == 0;
        }
        if (match) s->found[s->found_count++] = obj;
        object_free(&o);
    }
    if (d) closedir(d);
    /* in the order the objects were made */
    for (int i = 1; i < s->found_count; i++)
        for (int j = i; j > 0 && s->found[j] < s->found[j - 1]; j--) {
            CK_OBJECT_HANDLE x = s->found[j]; s->found[j] = s->found[j - 1]; s->found[j - 1] = x;
        }
    return CKR_OK;
}

CK_RV C_FindObjects(CK_SESSION_HANDLE h, CK_OBJECT_HANDLE_PTR out, CK_ULONG max, CK_ULONG_PTR count)
{
    SESSION(s, h);
    *count = 0;
    while (*count < max && s->found_pos < s->found_count) out[(*count)++] = s->found[s->found_pos++];
    return CKR_OK;
}

CK_RV C_FindObjectsFinal(CK_SESSION_HANDLE h)
{
    SESSION(s, h);
    s->found_count = s->found_pos = 0;
    return CKR_OK;
}

/* ---- keys ---- */
CK_RV C_GenerateKeyPair(CK_SESSION_HANDLE h, CK_MECHANISM_PTR mechanism, CK_ATTRIBUTE_PTR pub_t, CK_ULONG pub_n,
                        CK_ATTRIBUTE_PTR priv_t, CK_ULONG priv_n, CK_OBJECT_HANDLE_PTR pub, CK_OBJECT_HANDLE_PTR priv)
{
    object_t pub_o = { 0 }, priv_o = { 0 };
    int der_len;
    SESSION(s, h);
    if (!logged_in[s->slot]) return CKR_USER_NOT_LOGGED_IN;
    EVP_PKEY *key = key_generate();
    if (!key) return CKR_DEVICE_ERROR;
    unsigned char *der = to_der((int (*)(void *, unsigned char **))i2d_PrivateKey, key, &der_len);
    int pub_len;
    unsigned char *pub_der = to_der((int (*)(void *, unsigned char **))i2d_PUBKEY, key, &pub_len);
    EVP_PKEY_free(key);

    object_set_ulong(&pub_o, CKA_CLASS, CKO_PUBLIC_KEY);
    template_apply(&pub_o, pub_t, pub_n);
    object_set(&pub_o, CKA_VALUE, pub_der, pub_len);
    object_set(&pub_o, CKA_KEY_DATA, pub_der, pub_len);

    object_set_ulong(&priv_o, CKA_CLASS, CKO_PRIVATE_KEY);
    template_apply(&priv_o, priv_t, priv_n);
    object_set_bool(&priv_o, CKA_PRIVATE, CK_TRUE);
    object_set_bool(&priv_o, CKA_SENSITIVE, CK_TRUE);
    object_set_bool(&priv_o, CKA_EXTRACTABLE, CK_FALSE);
    object_set(&priv_o, CKA_KEY_DATA, der, der_len);

    *pub = object_new(s->slot);
    int ok = object_save(*pub, &pub_o);
    *priv = object_new(s->slot);
    ok = ok && object_save(*priv, &priv_o);
    object_free(&pub_o);
    object_free(&priv_o);
    free(der);
    free(pub_der);
    return ok ? CKR_OK : CKR_DEVICE_MEMORY;
}

static EVP_PKEY *private_key(session_t *s, CK_OBJECT_HANDLE h)
{
    object_t o;
    if (!logged_in[s->slot] || !object_visible(s, h, &o)) return NULL;
    attr_t *a = object_get(&o, CKA_KEY_DATA);
    const unsigned char *p = a ? a->value : NULL;
    EVP_PKEY *key = p ? d2i_AutoPrivateKey(NULL, &p, (long)a->len) : NULL;
    object_free(&o);
    return key;
}

static CK_RV not_supported(void) { return CKR_FUNCTION_NOT_SUPPORTED; }

/* ---- vendor extensions ---- */

/* A PKCS#10 request for the key pair, signed on the token. dn, attributes and extensions are
 * lists of name, value pairs; extension values are in OpenSSL config syntax. */
CK_RV C_EX_CreateCSR(CK_SESSION_HANDLE h, CK_OBJECT_HANDLE pub, CK_CHAR_PTR *dn, CK_ULONG dn_len, CK_BYTE_PTR *csr,
                     CK_ULONG_PTR csr_len, CK_OBJECT_HANDLE priv, CK_CHAR_PTR *attrs, CK_ULONG attrs_len,
                     CK_CHAR_PTR *exts, CK_ULONG exts_len)
{
    request_fields fields = { 0 };
    int length;
    SESSION(s, h);
    EVP_PKEY *key = private_key(s, priv);
    if (!key) return logged_in[s->slot] ? CKR_KEY_HANDLE_INVALID : CKR_USER_NOT_LOGGED_IN;
    for (CK_ULONG i = 0; i + 1 < dn_len; i += 2) fields_subject(&fields, (char *)dn[i], (char *)dn[i + 1]);
    for (CK_ULONG i = 0; i + 1 < exts_len; i += 2) fields_extension(&fields, (char *)exts[i], (char *)exts[i + 1]);
    *csr = request_make(key, &fields, &length);
    EVP_PKEY_free(key);
    if (!*csr) return CKR_FUNCTION_FAILED;
    *csr_len = length;
    return CKR_OK;
}

/* A PKCS#7 signature made on the token by the key, with its certificate; flags 1: detached. */
CK_RV C_EX_PKCS7Sign(CK_SESSION_HANDLE h, CK_BYTE_PTR data, CK_ULONG data_len, CK_OBJECT_HANDLE cert_h,
                     CK_BYTE_PTR *envelope, CK_ULONG_PTR envelope_len, CK_OBJECT_HANDLE priv,
                     CK_OBJECT_HANDLE_PTR certs, CK_ULONG certs_len, CK_ULONG flags)
{
    object_t o;
    int length;
    SESSION(s, h);
    if (!(flags & 1)) return CKR_ARGUMENTS_BAD; /* only detached signatures */
    if (!object_visible(s, cert_h, &o)) return CKR_OBJECT_HANDLE_INVALID;
    attr_t *value = object_get(&o, CKA_VALUE);
    X509 *cert = value ? certificate_read(value->value, value->len) : NULL;
    object_free(&o);
    EVP_PKEY *key = private_key(s, priv);
    *envelope = cert && key ? sign_detached(key, cert, data, data_len, 1, &length) : NULL;
    X509_free(cert);
    EVP_PKEY_free(key);
    if (!*envelope) return key ? CKR_FUNCTION_FAILED : CKR_USER_NOT_LOGGED_IN;
    *envelope_len = length;
    return CKR_OK;
}

CK_RV C_EX_FreeBuffer(CK_BYTE_PTR buffer)
{
    free(buffer);
    return CKR_OK;
}

/* The serial of the token in the reader behind the slot. */
CK_RV C_EX_GetReaderSerial(CK_SLOT_ID slot, const char *reader, char *serial, CK_ULONG_PTR length)
{
    if (!present((int)slot)) return CKR_TOKEN_NOT_PRESENT;
    if (*length <= strlen(slot_serial[slot])) return CKR_BUFFER_TOO_SMALL;
    strcpy(serial, slot_serial[slot]);
    *length = strlen(serial);
    return CKR_OK;
}

/* ---- the function list: what is not here is not supported ---- */
#define NS (void *)not_supported
static CK_FUNCTION_LIST functions = {
    .version = { 2, 40 },
    .C_Initialize = C_Initialize, .C_Finalize = C_Finalize, .C_GetInfo = NS,
    .C_GetSlotList = C_GetSlotList, .C_GetSlotInfo = C_GetSlotInfo, .C_GetTokenInfo = C_GetTokenInfo,
    .C_GetMechanismList = NS, .C_GetMechanismInfo = NS, .C_InitToken = NS, .C_InitPIN = NS, .C_SetPIN = C_SetPIN,
    .C_OpenSession = C_OpenSession, .C_CloseSession = C_CloseSession, .C_CloseAllSessions = NS,
    .C_GetSessionInfo = C_GetSessionInfo, .C_GetOperationState = NS, .C_SetOperationState = NS,
    .C_Login = C_Login, .C_Logout = C_Logout, .C_CreateObject = C_CreateObject, .C_CopyObject = NS,
    .C_DestroyObject = C_DestroyObject, .C_GetObjectSize = NS, .C_GetAttributeValue = C_GetAttributeValue,
    .C_SetAttributeValue = C_SetAttributeValue, .C_FindObjectsInit = C_FindObjectsInit,
    .C_FindObjects = C_FindObjects, .C_FindObjectsFinal = C_FindObjectsFinal,
    .C_EncryptInit = NS, .C_Encrypt = NS, .C_EncryptUpdate = NS, .C_EncryptFinal = NS,
    .C_DecryptInit = NS, .C_Decrypt = NS, .C_DecryptUpdate = NS, .C_DecryptFinal = NS,
    .C_DigestInit = NS, .C_Digest = NS, .C_DigestUpdate = NS, .C_DigestKey = NS, .C_DigestFinal = NS,
    .C_SignInit = NS, .C_Sign = NS, .C_SignUpdate = NS, .C_SignFinal = NS, .C_SignRecoverInit = NS,
    .C_SignRecover = NS, .C_VerifyInit = NS, .C_Verify = NS, .C_VerifyUpdate = NS, .C_VerifyFinal = NS,
    .C_VerifyRecoverInit = NS, .C_VerifyRecover = NS, .C_DigestEncryptUpdate = NS, .C_DecryptDigestUpdate = NS,
    .C_SignEncryptUpdate = NS, .C_DecryptVerifyUpdate = NS, .C_GenerateKey = NS,
    .C_GenerateKeyPair = C_GenerateKeyPair, .C_WrapKey = NS, .C_UnwrapKey = NS, .C_DeriveKey = NS,
    .C_SeedRandom = NS, .C_GenerateRandom = NS, .C_GetFunctionStatus = NS, .C_CancelFunction = NS,
    .C_WaitForSlotEvent = NS,
};

CK_RV C_GetFunctionList(CK_FUNCTION_LIST_PTR_PTR list)
{
    functions.C_GetFunctionList = C_GetFunctionList;
    *list = &functions;
    return CKR_OK;
}
