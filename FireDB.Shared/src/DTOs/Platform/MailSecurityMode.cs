/*
 * Three mail security options. They are unnumbered, so None is 0, StartTls 1 and Tls 2.
 */
namespace FireDB.Shared.DTOs.Platform;

public enum MailSecurityMode
{
    None,
    StartTls,
    Tls
}
