namespace Allevik.Platform.Application;

/// <summary>
/// A business rule refusal; the Result mappers answer it with Status. The one-argument form is the
/// "not possible in this setup" case, which the screens answer with 409.
/// </summary>
public sealed class CardRuleException(string message, int status = 409, Exception? inner = null) : Exception(message, inner)
{
    public int Status { get; } = status;
}
