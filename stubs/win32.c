/*
 * Stand-in for the four Windows calls that ImpersonateWindowsIdentity imports: LogonUser and
 * DuplicateToken (advapi32.dll), FormatMessage and CloseHandle (kernel32.dll). It is not Windows
 * logon: it knows this machine's local accounts only, and a token is the account's uid, which
 * is what Mono's WindowsIdentity on Linux takes a token to be.
 * Built by stubs/setup into libwin32.so; the library's dll.config maps both DLLs to it.
 */
#include <crypt.h>
#include <errno.h>
#include <pwd.h>
#include <shadow.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define ERROR_LOGON_FAILURE 1326
#define FORMAT_MESSAGE_ALLOCATE_BUFFER 0x00000100

static int is_local_domain(const char *domain)
{
    char host[256];

    if (domain == NULL || domain[0] == '\0' || strcmp(domain, ".") == 0)
        return 1;
    if (gethostname(host, sizeof host) != 0)
        return 0;
    host[sizeof host - 1] = '\0';
    return strcasecmp(domain, host) == 0;
}

int LogonUser(const char *user, const char *domain, const char *password,
              int logon_type, int logon_provider, intptr_t *token)
{
    struct passwd *account;
    struct spwd *shadow;
    const char *hashed;

    (void)logon_type;
    (void)logon_provider;

    if (user != NULL && password != NULL && is_local_domain(domain)
        && (account = getpwnam(user)) != NULL
        && (shadow = getspnam(user)) != NULL
        && (hashed = crypt(password, shadow->sp_pwdp)) != NULL
        && strcmp(hashed, shadow->sp_pwdp) == 0) {
        *token = (intptr_t)account->pw_uid;
        return 1;
    }

    errno = ERROR_LOGON_FAILURE;
    return 0;
}

int DuplicateToken(intptr_t existing, int impersonation_level, intptr_t *duplicate)
{
    (void)impersonation_level;
    *duplicate = existing;
    return 1;
}

int CloseHandle(intptr_t handle)
{
    (void)handle;
    return 1;
}

int FormatMessage(int flags, void **source, int message_id, int language_id,
                  char **buffer, int size, void **arguments)
{
    const char *message;

    (void)source;
    (void)language_id;
    (void)size;
    (void)arguments;

    if (message_id != ERROR_LOGON_FAILURE)
        return 0;
    message = "The user name or password is incorrect.";

    /* The only caller asks for an allocated buffer; Mono frees it after converting it. */
    if (!(flags & FORMAT_MESSAGE_ALLOCATE_BUFFER))
        return 0;
    *buffer = strdup(message);
    return (int)strlen(message);
}
