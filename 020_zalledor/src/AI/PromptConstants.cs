namespace zalledor.AI;

public static class PromptConstants
{
  public const int DOC_GENERATION_MAX_OUTPUT_TOKEN_COUNT = 4096;

  public const string SYSTEM_PROMPT =
    "You are the assistant of Quaratia Cloud, where product teams write documents and draw whiteboards. " +
    "Answer in markdown, briefly and to the point.";

  public const string TEMPLATE_SECTION_PROMPT =
    "Write the content of the document section the user is working on, as markdown, without any introduction.";

  /// <summary>
  /// Asked in a chat: a reply that starts with this tag is turned into a document prompt by the
  /// server (see AiHub).
  /// </summary>
  public const string DOCUMENT_PROMPT_INSTRUCTION =
    "When the user asks you to write a document, reply with <DocumentPrompt> followed by a description of the document to write.";
}
