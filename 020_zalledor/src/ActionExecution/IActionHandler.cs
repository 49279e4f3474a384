namespace zalledor.ActionExecution
{
  /// <summary>
  /// Call ParsePayload, then IsValid, then Execute. Execute(false) drafts the action, and
  /// Execute(true) runs it after confirmation.
  /// </summary>
  public interface IActionHandler
  {
    /// <summary>
    /// Parses the raw payload from the AI. Must handle tolerant JSON.
    /// Throws on catastrophic failure.
    /// </summary>
    void ParsePayload(string payload);

    /// <summary>
    /// Returns true if parsing succeeded and required fields are present.
    /// </summary>
    bool IsValid();

    /// <summary>
    /// Executes the action.
    /// Intermediate stages:
    /// - Stage 1: Draft - analyze and validate against Quaratia project.
    /// - Stage 2: Confirm - execute with stubbed or elevated dependencies.
    /// - Stage 3: Result - result payload to display to user
    /// </summary>
    Task<ActionHandlerResult> Execute(bool confirmed);
  }
}
