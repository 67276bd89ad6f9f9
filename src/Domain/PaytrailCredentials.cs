/*
 * Immutable record of account, secret and test flag, compared by value.
 */
namespace MelveVo.Plugin.Payments.PaytrailPayment.Domain
{
    public record PaytrailCredentials(string Account, string Secret, bool IsTest);
}
