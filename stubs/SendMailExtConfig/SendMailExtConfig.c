/*
 * Stand-in for SendMailExtConfig.DLL, the external configuration library of SendMail
 * (SendMail/NativeMethods.cs; Mono maps it here through SendMail.exe.config).
 * It fills the SMTP user name, password and reply-to address from settings of this
 * machine, the environment variables SENDMAIL_SMTP_USERNAME, SENDMAIL_SMTP_PASSWORD and
 * SENDMAIL_REPLYTO_ADDRESS (unset: empty), and returns RC_OK (0).
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define RC_OK 0

#pragma pack(push, 1)
typedef struct {
    uint16_t wSize;
    uint16_t wVersion;
    uint16_t wzSmtpUserName[31];
    uint16_t wzSmtpPassword[31];
    uint16_t wzReplyToAddress[46];
} SSendMailExternalConfigData;
#pragma pack(pop)

/* Copies an ASCII setting into a fixed UTF-16 field, cut to fit with its terminating 0. */
static void fill(uint16_t *field, size_t capacity, const char *variable)
{
    const char *value = getenv(variable);
    size_t i = 0;
    if (value != NULL)
        for (; value[i] != 0 && i < capacity - 1; i++)
            field[i] = (unsigned char)value[i];
    field[i] = 0;
}

int SendMailExtConfigInit(void)
{
    return RC_OK;
}

int SendMailExtConfigDone(void)
{
    return RC_OK;
}

int SendMailExtConfigGetConfigData(SSendMailExternalConfigData *data)
{
    data->wSize = (uint16_t)sizeof(SSendMailExternalConfigData);
    data->wVersion = 1;
    fill(data->wzSmtpUserName, 31, "SENDMAIL_SMTP_USERNAME");
    fill(data->wzSmtpPassword, 31, "SENDMAIL_SMTP_PASSWORD");
    fill(data->wzReplyToAddress, 46, "SENDMAIL_REPLYTO_ADDRESS");
    return RC_OK;
}
