/*
 * Declares TransferKind, whose zero default is Local, with Upload and Download.
 */
namespace CaptainsDeck.Core.IO;

public enum TransferKind { Local, Upload, Download }
