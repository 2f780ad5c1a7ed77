/*
 * Lists six password-check states, from Idle through required, cancelled and verification
 * outcomes.
 */
namespace Connect2.Models.Channel.Cipher
{
    public enum PasswordCheckState
    {
        Idle,
        StartPwdCheck,
        PwdRequired,
        CancelPwdCheck,
        VerifyOK,
        VerifyFail,
    }
}
