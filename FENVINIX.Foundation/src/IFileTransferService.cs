/*
 * Optional callbacks for get-file, put-file and per-block file transfer events.
 */
using System;

namespace FENVINIX.Foundation;

public interface IFileTransferService
{
    Action<FileTransferInfo>? GetFileCallback { get; set; }
    Action<FileTransferInfo>? PutFileCallback { get; set; }
    Action<FileTransferBlockInfo>? BlockCallback { get; set; }
}
