/*
 * Declares OperationPhase, four values listed from Scanning through Running and Finishing to Done.
 */
namespace CaptainsDeck.Core.Operations;

public enum OperationPhase { Scanning, Running, Finishing, Done }
