/*
 * Stand-in for wintrust.dll, the Windows system library that these machines lack.
 * It exports WinVerifyTrust for the WINTRUST_DATA and WINTRUST_FILE_INFO layouts that
 * CertificateUtility declares, and hands the file on to `osslsigncode verify -in PATH`,
 * with `-CAfile $WINTRUST_CAFILE` when that variable is set.
 * Built by wintrust.targets into libwintrust.so, which Mono loads for wintrust.dll.
 */
#include <errno.h>
#include <fcntl.h>
#include <spawn.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/wait.h>

#define TRUST_E_NOSIGNATURE ((int32_t)0x800B0100)

extern char **environ;

typedef struct
{
    int32_t cbStruct;
    const uint16_t *pcwszFilePath;
    void *hFile;
    void *pgKnownSubject;
} WINTRUST_FILE_INFO;

typedef struct
{
    int32_t cbStruct;
    void *pPolicyCallbackData;
    void *pSIPClientData;
    int32_t dwUIChoice;
    int32_t fdwRevocationChecks;
    int32_t dwUnionChoice;
    WINTRUST_FILE_INFO *pFile;
    int32_t dwStateAction;
    void *hWVTStateData;
    void *pwszURLReference;
    int32_t dwProvFlags;
    int32_t dwUIContext;
    void *pSignatureSettings;
} WINTRUST_DATA;

/* Converts a UTF-16 string to a newly allocated UTF-8 one. */
static char *to_utf8(const uint16_t *text)
{
    size_t length = 0;
    while (text[length])
        length++;

    char *result = malloc(length * 3 + 1);
    char *out = result;
    if (!result)
        return NULL;

    for (size_t i = 0; i < length; i++)
    {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);

        if (c < 0x80)
            *out++ = (char)c;
        else if (c < 0x800)
        {
            *out++ = (char)(0xC0 | c >> 6);
            *out++ = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            *out++ = (char)(0xE0 | c >> 12);
            *out++ = (char)(0x80 | (c >> 6 & 0x3F));
            *out++ = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            *out++ = (char)(0xF0 | c >> 18);
            *out++ = (char)(0x80 | (c >> 12 & 0x3F));
            *out++ = (char)(0x80 | (c >> 6 & 0x3F));
            *out++ = (char)(0x80 | (c & 0x3F));
        }
    }

    *out = '\0';
    return result;
}

/* Returns 0 when osslsigncode verifies the file's signature, else TRUST_E_NOSIGNATURE. */
int32_t WinVerifyTrust(void *hwnd, const void *pgActionID, WINTRUST_DATA *pWVTData)
{
    (void)hwnd;
    (void)pgActionID;
    if (!pWVTData || !pWVTData->pFile || !pWVTData->pFile->pcwszFilePath)
        return TRUST_E_NOSIGNATURE;

    char *path = to_utf8(pWVTData->pFile->pcwszFilePath);
    if (!path)
        return TRUST_E_NOSIGNATURE;

    char *caFile = getenv("WINTRUST_CAFILE");
    char *argv[] = { "osslsigncode", "verify", "-in", path, caFile ? "-CAfile" : NULL, caFile, NULL };

    posix_spawn_file_actions_t actions;
    posix_spawn_file_actions_init(&actions);
    posix_spawn_file_actions_addopen(&actions, 1, "/dev/null", O_WRONLY, 0);
    posix_spawn_file_actions_addopen(&actions, 2, "/dev/null", O_WRONLY, 0);

    pid_t pid;
    int status = -1;
    int spawned = posix_spawnp(&pid, "osslsigncode", &actions, NULL, argv, environ);
    posix_spawn_file_actions_destroy(&actions);
    free(path);

    if (spawned != 0)
        return TRUST_E_NOSIGNATURE;

    pid_t waited;
    do
        waited = waitpid(pid, &status, 0);
    while (waited == -1 && errno == EINTR);

    if (waited != pid)
        return TRUST_E_NOSIGNATURE;

    return WIFEXITED(status) && WEXITSTATUS(status) == 0 ? 0 : TRUST_E_NOSIGNATURE;
}
