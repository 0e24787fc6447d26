/*
 * Data holders for backup destination choices and for the result of a free-space check before
 * starting.
 */
using System.Management;
namespace Milenex {
 sealed class BackupDestinationOptions {
  public string Folder=""; public string VolumeId=""; public bool KeepLocalCopy=false;
 }
 sealed class BackupLocalSpace {
  public bool CanStart;
  public long AvailableBytes,MissingBytes,RequiredBytes;
  public string Message,FileSystem,VolumeId;
 }
}
