namespace Connect2.Models.Channel.Cipher
{
    /// <summary>
    /// Steps of a password check, from Idle through to the verification result.
    /// </summary>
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
