/* Stand-in for Windows crypt32.dll: CryptDecodeObject of an X509_NAME into the CERT_NAME_INFO
 * layout that CertificateParser.cs reads, and CertRDNValueToStrW for the attribute values.
 * Decoding is done by OpenSSL. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/asn1.h>
#include <openssl/objects.h>
#include <openssl/x509.h>

typedef uint16_t WCHAR;
typedef struct { uint32_t cbData; unsigned char *pbData; } CRYPTOAPI_BLOB;
typedef struct { char *pszObjId; uint32_t dwValueType; CRYPTOAPI_BLOB Value; } CERT_RDN_ATTR;
typedef struct { uint32_t cRDNAttr; CERT_RDN_ATTR *rgRDNAttr; } CERT_RDN;
typedef struct { uint32_t cRDN; CERT_RDN *rgRDN; } CERT_NAME_INFO;

#define X509_NAME_STRUCT 7

/* CERT_RDN_* value types of the ASN.1 string types */
static uint32_t value_type(int asn1_type)
{
    switch (asn1_type) {
    case V_ASN1_NUMERICSTRING: return 3;
    case V_ASN1_PRINTABLESTRING: return 4;
    case V_ASN1_T61STRING: return 5;
    case V_ASN1_VIDEOTEXSTRING: return 6;
    case V_ASN1_IA5STRING: return 7;
    case V_ASN1_GRAPHICSTRING: return 8;
    case V_ASN1_VISIBLESTRING: return 9;
    case V_ASN1_GENERALSTRING: return 10;
    case V_ASN1_UNIVERSALSTRING: return 11;
    case V_ASN1_BMPSTRING: return 12;
    case V_ASN1_UTF8STRING: return 13;
    default: return 2; /* octet string */
    }
}

int CryptDecodeObject(uint32_t encoding, uint32_t struct_type, const unsigned char *encoded, uint32_t size,
                      uint32_t flags, void *out, uint32_t *out_size)
{
    if (struct_type != X509_NAME_STRUCT) return 0;
    const unsigned char *p = encoded;
    X509_NAME *name = d2i_X509_NAME(NULL, &p, size);
    if (!name) return 0;
    int count = X509_NAME_entry_count(name), rdns = 0, last = -1;
    size_t extra = 0;
    char oid[128];
    for (int i = 0; i < count; i++) {
        X509_NAME_ENTRY *e = X509_NAME_get_entry(name, i);
        if (X509_NAME_ENTRY_set(e) != last) { rdns++; last = X509_NAME_ENTRY_set(e); }
        OBJ_obj2txt(oid, sizeof oid, X509_NAME_ENTRY_get_object(e), 1);
        extra += strlen(oid) + 1 + ASN1_STRING_length(X509_NAME_ENTRY_get_data(e)) + 4;
    }
    uint32_t need = (uint32_t)(sizeof(CERT_NAME_INFO) + rdns * sizeof(CERT_RDN) + count * sizeof(CERT_RDN_ATTR) + extra);
    if (!out) { *out_size = need; X509_NAME_free(name); return 1; }
    CERT_NAME_INFO *info = out;
    CERT_RDN *rdn = (CERT_RDN *)(info + 1);
    CERT_RDN_ATTR *attr = (CERT_RDN_ATTR *)(rdn + rdns);
    char *data = (char *)(attr + count);
    info->cRDN = rdns;
    info->rgRDN = rdn;
    last = -1;
    CERT_RDN *current = rdn - 1;
    for (int i = 0; i < count; i++, attr++) {
        X509_NAME_ENTRY *e = X509_NAME_get_entry(name, i);
        ASN1_STRING *value = X509_NAME_ENTRY_get_data(e);
        if (X509_NAME_ENTRY_set(e) != last) {
            last = X509_NAME_ENTRY_set(e);
            current++;
            current->cRDNAttr = 0;
            current->rgRDNAttr = attr;
        }
        current->cRDNAttr++;
        OBJ_obj2txt(data, 128, X509_NAME_ENTRY_get_object(e), 1);
        attr->pszObjId = data;
        data += strlen(data) + 1;
        attr->dwValueType = value_type(ASN1_STRING_type(value));
        attr->Value.cbData = ASN1_STRING_length(value);
        attr->Value.pbData = (unsigned char *)data;
        memcpy(data, ASN1_STRING_get0_data(value), attr->Value.cbData);
        memset(data + attr->Value.cbData, 0, 4); /* zero-terminated, also for type 5 read as ANSI */
        data += attr->Value.cbData + 4;
    }
    *out_size = need;
    X509_NAME_free(name);
    return 1;
}

/* The value as UTF-16; returns the characters including the terminator. */
uint32_t CertRDNValueToStrW(uint32_t type, CRYPTOAPI_BLOB *value, WCHAR *out, uint32_t size)
{
    WCHAR *buffer = malloc((value->cbData + 1) * sizeof(WCHAR));
    uint32_t n = 0;
    const unsigned char *p = value->pbData, *end = p + value->cbData;
    while (p < end) {
        uint32_t c;
        if (type == 12 && p + 1 < end) { c = (p[0] << 8) | p[1]; p += 2; }
        else if (type == 11 && p + 3 < end) { c = ((uint32_t)p[0] << 24) | (p[1] << 16) | (p[2] << 8) | p[3]; p += 4; }
        else if (type == 13) {
            c = *p++;
            if (c >= 0xF0 && p + 2 < end + 0) { c = ((c & 7) << 18) | ((p[0] & 0x3F) << 12) | ((p[1] & 0x3F) << 6) | (p[2] & 0x3F); p += 3; }
            else if (c >= 0xE0 && p + 1 < end) { c = ((c & 15) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F); p += 2; }
            else if (c >= 0xC0 && p < end) { c = ((c & 31) << 6) | (p[0] & 0x3F); p += 1; }
        } else c = *p++;
        if (c >= 0x10000) { c -= 0x10000; buffer[n++] = 0xD800 + (c >> 10); buffer[n++] = 0xDC00 + (c & 0x3FF); }
        else buffer[n++] = (WCHAR)c;
    }
    buffer[n++] = 0;
    if (out && size > 0) {
        uint32_t copy = n < size ? n : size;
        memcpy(out, buffer, copy * sizeof(WCHAR));
        out[copy - 1] = 0;
    }
    free(buffer);
    return n;
}

uint32_t CertRDNValueToStr(uint32_t type, CRYPTOAPI_BLOB *value, WCHAR *out, uint32_t size)
{
    return CertRDNValueToStrW(type, value, out, size);
}
