/// <summary>
/// Holds the licence strings that SystemServices passes to odActivate when it is constructed.
/// </summary>
public sealed class ActivationData
{
    public const string userInfo = "YOUR_ODA_USER_INFO";
    public const string userSignature = "YOUR_ODA_USER_SIGNATURE";
}
