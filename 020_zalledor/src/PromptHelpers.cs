/// <summary>
/// An empty public class with no members or behaviour.
/// </summary>
public class PromptHelpers
{
}
