/*
 * Carries one processed message's receipt handle, document id and outcome.
 */
namespace Quaratia.Cloud.Search.Ingestion;
public record AcknowledgementRequest(string ReceiptHandle, string DocumentId, bool Success);
