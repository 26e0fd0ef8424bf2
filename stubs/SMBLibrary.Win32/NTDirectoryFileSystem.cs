// Stand-in for NTDirectoryFileSystem of the SMBLibrary.Win32 package (not served by NuGet):
// an INTFileStore over a local folder through System.IO, enough for SMB clients to list, read and write a share.
using System.Text.RegularExpressions;

namespace SMBLibrary.Win32
{
    public class NTDirectoryFileSystem : INTFileStore
    {
        private const int ClusterSize = 4096;

        private readonly string _root;

        private class FileHandle
        {
            public string Path = string.Empty;      // share-relative, e.g. \dir\file.txt
            public string FullPath = string.Empty;
            public bool IsDirectory;
            public FileStream? Stream;
            public AccessMask DesiredAccess;
            public bool DeletePending;
        }

        public NTDirectoryFileSystem(string path)
        {
            _root = Path.GetFullPath(path);
        }

        public NTStatus CreateFile(out object? handle, out FileStatus fileStatus, string path, AccessMask desiredAccess, FileAttributes fileAttributes, ShareAccess shareAccess, CreateDisposition createDisposition, CreateOptions createOptions, SecurityContext securityContext)
        {
            handle = null;
            fileStatus = FileStatus.FILE_DOES_NOT_EXIST;
            string? fullPath = ToFullPath(path);
            if (fullPath == null)
            {
                return NTStatus.STATUS_OBJECT_PATH_SYNTAX_BAD;
            }
            if (!Directory.Exists(Path.GetDirectoryName(fullPath) ?? _root))
            {
                return NTStatus.STATUS_OBJECT_PATH_NOT_FOUND;
            }

            bool isDirectory = Directory.Exists(fullPath);
            bool exists = isDirectory || File.Exists(fullPath);
            bool wantDirectory = (createOptions & CreateOptions.FILE_DIRECTORY_FILE) != 0;
            if (exists && isDirectory && (createOptions & CreateOptions.FILE_NON_DIRECTORY_FILE) != 0)
            {
                return NTStatus.STATUS_FILE_IS_A_DIRECTORY;
            }
            if (exists && !isDirectory && wantDirectory)
            {
                return NTStatus.STATUS_NOT_A_DIRECTORY;
            }

            bool create = false;
            bool truncate = false;
            switch (createDisposition)
            {
                case CreateDisposition.FILE_OPEN:
                    if (!exists)
                    {
                        return NTStatus.STATUS_OBJECT_NAME_NOT_FOUND;
                    }
                    fileStatus = FileStatus.FILE_OPENED;
                    break;
                case CreateDisposition.FILE_CREATE:
                    if (exists)
                    {
                        fileStatus = FileStatus.FILE_EXISTS;
                        return NTStatus.STATUS_OBJECT_NAME_COLLISION;
                    }
                    create = true;
                    break;
                case CreateDisposition.FILE_OPEN_IF:
                    create = !exists;
                    fileStatus = FileStatus.FILE_OPENED;
                    break;
                case CreateDisposition.FILE_OVERWRITE:
                    if (!exists)
                    {
                        return NTStatus.STATUS_OBJECT_NAME_NOT_FOUND;
                    }
                    truncate = true;
                    fileStatus = FileStatus.FILE_OVERWRITTEN;
                    break;
                case CreateDisposition.FILE_OVERWRITE_IF:
                case CreateDisposition.FILE_SUPERSEDE:
                    create = !exists;
                    truncate = exists;
                    fileStatus = createDisposition == CreateDisposition.FILE_SUPERSEDE ? FileStatus.FILE_SUPERSEDED : FileStatus.FILE_OVERWRITTEN;
                    break;
                default:
                    return NTStatus.STATUS_INVALID_PARAMETER;
            }
            if (isDirectory && truncate)
            {
                return NTStatus.STATUS_INVALID_PARAMETER;
            }

            try
            {
                FileHandle fileHandle = new()
                {
                    Path = path,
                    FullPath = fullPath,
                    IsDirectory = isDirectory || (create && wantDirectory),
                    DesiredAccess = desiredAccess,
                    DeletePending = (createOptions & CreateOptions.FILE_DELETE_ON_CLOSE) != 0
                };
                if (create)
                {
                    fileStatus = FileStatus.FILE_CREATED;
                    if (fileHandle.IsDirectory)
                    {
                        Directory.CreateDirectory(fullPath);
                    }
                    else
                    {
                        File.Create(fullPath).Dispose();
                    }
                }

                if (!fileHandle.IsDirectory)
                {
                    const AccessMask readMask = (AccessMask)FileAccessMask.FILE_READ_DATA | AccessMask.GENERIC_READ | AccessMask.GENERIC_ALL | AccessMask.MAXIMUM_ALLOWED;
                    const AccessMask writeMask = (AccessMask)(FileAccessMask.FILE_WRITE_DATA | FileAccessMask.FILE_APPEND_DATA) | AccessMask.GENERIC_WRITE | AccessMask.GENERIC_ALL;
                    bool read = (desiredAccess & readMask) != 0;
                    bool write = truncate || (desiredAccess & writeMask) != 0;
                    if (read || write)
                    {
                        FileAccess access = write ? (read ? FileAccess.ReadWrite : FileAccess.Write) : FileAccess.Read;
                        fileHandle.Stream = new FileStream(fullPath, FileMode.Open, access, FileShare.ReadWrite | FileShare.Delete);
                        if (truncate)
                        {
                            fileHandle.Stream.SetLength(0);
                        }
                    }
                }

                handle = fileHandle;
                return NTStatus.STATUS_SUCCESS;
            }
            catch (Exception ex)
            {
                return ToStatus(ex);
            }
        }

        public NTStatus CloseFile(object handle)
        {
            if (handle is not FileHandle fileHandle)
            {
                return NTStatus.STATUS_INVALID_HANDLE;
            }
            try
            {
                fileHandle.Stream?.Dispose();
                if (fileHandle.DeletePending)
                {
                    if (fileHandle.IsDirectory)
                    {
                        Directory.Delete(fileHandle.FullPath);
                    }
                    else
                    {
                        File.Delete(fileHandle.FullPath);
                    }
                }
                return NTStatus.STATUS_SUCCESS;
            }
            catch (Exception ex)
            {
                return ToStatus(ex);
            }
        }

        public NTStatus ReadFile(out byte[]? data, object handle, long offset, int maxCount)
        {
            data = null;
            if (handle is not FileHandle fileHandle)
            {
                return NTStatus.STATUS_INVALID_HANDLE;
            }
            if (fileHandle.Stream == null || !fileHandle.Stream.CanRead)
            {
                return fileHandle.IsDirectory ? NTStatus.STATUS_INVALID_DEVICE_REQUEST : NTStatus.STATUS_ACCESS_DENIED;
            }
            try
            {
                FileStream stream = fileHandle.Stream;
                if (offset >= stream.Length && maxCount > 0)
                {
                    return NTStatus.STATUS_END_OF_FILE;
                }
                stream.Seek(offset, SeekOrigin.Begin);
                byte[] buffer = new byte[(int)Math.Min(maxCount, stream.Length - offset)];
                int total = 0;
                int count;
                while (total < buffer.Length && (count = stream.Read(buffer, total, buffer.Length - total)) > 0)
                {
                    total += count;
                }
                data = total == buffer.Length ? buffer : buffer[..total];
                return NTStatus.STATUS_SUCCESS;
            }
            catch (Exception ex)
            {
                return ToStatus(ex);
            }
        }

        public NTStatus WriteFile(out int numberOfBytesWritten, object handle, long offset, byte[] data)
        {
            numberOfBytesWritten = 0;
            if (handle is not FileHandle fileHandle)
            {
                return NTStatus.STATUS_INVALID_HANDLE;
            }
            if (fileHandle.Stream == null || !fileHandle.Stream.CanWrite)
            {
                return fileHandle.IsDirectory ? NTStatus.STATUS_INVALID_DEVICE_REQUEST : NTStatus.STATUS_ACCESS_DENIED;
            }
            try
            {
                fileHandle.Stream.Seek(offset, SeekOrigin.Begin);
                fileHandle.Stream.Write(data, 0, data.Length);
                numberOfBytesWritten = data.Length;
                return NTStatus.STATUS_SUCCESS;
            }
            catch (Exception ex)
            {
                return ToStatus(ex);
            }
        }

        public NTStatus FlushFileBuffers(object handle)
        {
            if (handle is not FileHandle fileHandle)
            {
                return NTStatus.STATUS_INVALID_HANDLE;
            }
            fileHandle.Stream?.Flush(true);
            return NTStatus.STATUS_SUCCESS;
        }

        public NTStatus LockFile(object handle, long byteOffset, long length, bool exclusiveLock)
        {
            return NTStatus.STATUS_NOT_SUPPORTED;
        }

        public NTStatus UnlockFile(object handle, long byteOffset, long length)
        {
            return NTStatus.STATUS_NOT_SUPPORTED;
        }

        public NTStatus QueryDirectory(out List<QueryDirectoryFileInformation>? result, object handle, string fileName, FileInformationClass informationClass)
        {
            result = null;
            if (handle is not FileHandle fileHandle)
            {
                return NTStatus.STATUS_INVALID_HANDLE;
            }
            if (!fileHandle.IsDirectory)
            {
                return NTStatus.STATUS_INVALID_PARAMETER;
            }
            try
            {
                Regex pattern = ToRegex(string.IsNullOrEmpty(fileName) ? "*" : fileName);
                List<(string Name, FileSystemInfo Info)> entries =
                [
                    (".", new DirectoryInfo(fileHandle.FullPath)),
                    ("..", new DirectoryInfo(fileHandle.FullPath == _root ? _root : Path.GetDirectoryName(fileHandle.FullPath)!))
                ];
                entries.AddRange(new DirectoryInfo(fileHandle.FullPath).EnumerateFileSystemInfos().Select(info => (info.Name, info)));

                result = [];
                foreach ((string name, FileSystemInfo info) in entries.Where(entry => pattern.IsMatch(entry.Name)))
                {
                    QueryDirectoryFileInformation? entry = ToDirectoryEntry(name, info, informationClass);
                    if (entry == null)
                    {
                        return NTStatus.STATUS_NOT_SUPPORTED;
                    }
                    result.Add(entry);
                }
                return result.Count > 0 ? NTStatus.STATUS_SUCCESS : NTStatus.STATUS_NO_SUCH_FILE;
            }
            catch (Exception ex)
            {
                return ToStatus(ex);
            }
        }

        public NTStatus GetFileInformation(out FileInformation? result, object handle, FileInformationClass informationClass)
        {
            result = null;
            if (handle is not FileHandle fileHandle)
            {
                return NTStatus.STATUS_INVALID_HANDLE;
            }
            FileSystemInfo info = fileHandle.IsDirectory ? new DirectoryInfo(fileHandle.FullPath) : new FileInfo(fileHandle.FullPath);
            if (!info.Exists)
            {
                return NTStatus.STATUS_FILE_CLOSED;
            }
            long endOfFile = EndOfFile(info);
            switch (informationClass)
            {
                case FileInformationClass.FileBasicInformation:
                    result = BasicInformation(info);
                    break;
                case FileInformationClass.FileStandardInformation:
                    result = StandardInformation(fileHandle, endOfFile);
                    break;
                case FileInformationClass.FileInternalInformation:
                    result = new FileInternalInformation { IndexNumber = (long)FileId(info.FullName) };
                    break;
                case FileInformationClass.FileEaInformation:
                    result = new FileEaInformation();
                    break;
                case FileInformationClass.FileAccessInformation:
                    result = new FileAccessInformation { AccessFlags = fileHandle.DesiredAccess };
                    break;
                case FileInformationClass.FileNameInformation:
                    result = new FileNameInformation { FileName = fileHandle.Path };
                    break;
                case FileInformationClass.FilePositionInformation:
                    result = new FilePositionInformation();
                    break;
                case FileInformationClass.FileModeInformation:
                    result = new FileModeInformation();
                    break;
                case FileInformationClass.FileAlignmentInformation:
                    result = new FileAlignmentInformation();
                    break;
                case FileInformationClass.FileAllInformation:
                    result = new FileAllInformation
                    {
                        BasicInformation = BasicInformation(info),
                        StandardInformation = StandardInformation(fileHandle, endOfFile),
                        InternalInformation = new FileInternalInformation { IndexNumber = (long)FileId(info.FullName) },
                        EaInformation = new FileEaInformation(),
                        AccessInformation = new FileAccessInformation { AccessFlags = fileHandle.DesiredAccess },
                        PositionInformation = new FilePositionInformation(),
                        ModeInformation = new FileModeInformation(),
                        AlignmentInformation = new FileAlignmentInformation(),
                        NameInformation = new FileNameInformation { FileName = fileHandle.Path }
                    };
                    break;
                case FileInformationClass.FileNetworkOpenInformation:
                    result = new FileNetworkOpenInformation
                    {
                        CreationTime = info.CreationTimeUtc,
                        LastAccessTime = info.LastAccessTimeUtc,
                        LastWriteTime = info.LastWriteTimeUtc,
                        ChangeTime = info.LastWriteTimeUtc,
                        AllocationSize = AllocationSize(endOfFile),
                        EndOfFile = endOfFile,
                        FileAttributes = ToFileAttributes(info)
                    };
                    break;
                case FileInformationClass.FileAttributeTagInformation:
                    result = new FileAttributeTagInformation { FileAttributes = ToFileAttributes(info) };
                    break;
                case FileInformationClass.FileStreamInformation:
                    FileStreamInformation streams = new();
                    if (!fileHandle.IsDirectory)
                    {
                        streams.Entries.Add(new FileStreamEntry { StreamName = "::$DATA", StreamSize = endOfFile, StreamAllocationSize = AllocationSize(endOfFile) });
                    }
                    result = streams;
                    break;
                default:
                    return NTStatus.STATUS_NOT_SUPPORTED;
            }
            return NTStatus.STATUS_SUCCESS;
        }

        public NTStatus SetFileInformation(object handle, FileInformation information)
        {
            if (handle is not FileHandle fileHandle)
            {
                return NTStatus.STATUS_INVALID_HANDLE;
            }
            try
            {
                switch (information)
                {
                    case FileBasicInformation basic:
                        FileSystemInfo info = fileHandle.IsDirectory ? new DirectoryInfo(fileHandle.FullPath) : new FileInfo(fileHandle.FullPath);
                        if (!basic.LastWriteTime.MustNotChange && basic.LastWriteTime.Time is DateTime lastWrite)
                        {
                            info.LastWriteTimeUtc = lastWrite.ToUniversalTime();
                        }
                        if (!basic.LastAccessTime.MustNotChange && basic.LastAccessTime.Time is DateTime lastAccess)
                        {
                            info.LastAccessTimeUtc = lastAccess.ToUniversalTime();
                        }
                        return NTStatus.STATUS_SUCCESS;
                    case FileEndOfFileInformation endOfFile:
                        if (fileHandle.Stream == null || !fileHandle.Stream.CanWrite)
                        {
                            return NTStatus.STATUS_ACCESS_DENIED;
                        }
                        fileHandle.Stream.SetLength(endOfFile.EndOfFile);
                        return NTStatus.STATUS_SUCCESS;
                    case FileAllocationInformation allocation:
                        if (fileHandle.Stream != null && fileHandle.Stream.CanWrite && allocation.AllocationSize < fileHandle.Stream.Length)
                        {
                            fileHandle.Stream.SetLength(allocation.AllocationSize);
                        }
                        return NTStatus.STATUS_SUCCESS;
                    case FileDispositionInformation disposition:
                        if (disposition.DeletePending && fileHandle.IsDirectory && Directory.EnumerateFileSystemEntries(fileHandle.FullPath).Any())
                        {
                            return NTStatus.STATUS_DIRECTORY_NOT_EMPTY;
                        }
                        fileHandle.DeletePending = disposition.DeletePending;
                        return NTStatus.STATUS_SUCCESS;
                    case FileRenameInformationType2 rename:
                        string? newPath = ToFullPath(rename.FileName);
                        if (newPath == null || newPath == _root)
                        {
                            return NTStatus.STATUS_OBJECT_NAME_INVALID;
                        }
                        bool targetExists = File.Exists(newPath) || Directory.Exists(newPath);
                        if (targetExists && !rename.ReplaceIfExists)
                        {
                            return NTStatus.STATUS_OBJECT_NAME_COLLISION;
                        }
                        if (fileHandle.IsDirectory)
                        {
                            Directory.Move(fileHandle.FullPath, newPath);
                        }
                        else
                        {
                            File.Move(fileHandle.FullPath, newPath, rename.ReplaceIfExists);
                        }
                        fileHandle.FullPath = newPath;
                        fileHandle.Path = @"\" + Path.GetRelativePath(_root, newPath).Replace(Path.DirectorySeparatorChar, '\\');
                        return NTStatus.STATUS_SUCCESS;
                    default:
                        return NTStatus.STATUS_NOT_SUPPORTED;
                }
            }
            catch (Exception ex)
            {
                return ToStatus(ex);
            }
        }

        public NTStatus GetFileSystemInformation(out FileSystemInformation? result, FileSystemInformationClass informationClass)
        {
            result = null;
            try
            {
                DriveInfo drive = new(_root);
                switch (informationClass)
                {
                    case FileSystemInformationClass.FileFsVolumeInformation:
                        result = new FileFsVolumeInformation
                        {
                            VolumeCreationTime = Directory.GetCreationTimeUtc(_root),
                            VolumeSerialNumber = (uint)FileId(_root),
                            VolumeLabel = string.Empty
                        };
                        break;
                    case FileSystemInformationClass.FileFsSizeInformation:
                        result = new FileFsSizeInformation
                        {
                            TotalAllocationUnits = drive.TotalSize / ClusterSize,
                            AvailableAllocationUnits = drive.AvailableFreeSpace / ClusterSize,
                            SectorsPerAllocationUnit = ClusterSize / 512,
                            BytesPerSector = 512
                        };
                        break;
                    case FileSystemInformationClass.FileFsFullSizeInformation:
                        result = new FileFsFullSizeInformation
                        {
                            TotalAllocationUnits = drive.TotalSize / ClusterSize,
                            CallerAvailableAllocationUnits = drive.AvailableFreeSpace / ClusterSize,
                            ActualAvailableAllocationUnits = drive.TotalFreeSpace / ClusterSize,
                            SectorsPerAllocationUnit = ClusterSize / 512,
                            BytesPerSector = 512
                        };
                        break;
                    case FileSystemInformationClass.FileFsAttributeInformation:
                        result = new FileFsAttributeInformation
                        {
                            FileSystemAttributes = FileSystemAttributes.CasePreservedNames | FileSystemAttributes.UnicodeOnDisk,
                            MaximumComponentNameLength = 255,
                            FileSystemName = "NTFS"
                        };
                        break;
                    case FileSystemInformationClass.FileFsDeviceInformation:
                        result = new FileFsDeviceInformation { DeviceType = DeviceType.Disk, Characteristics = DeviceCharacteristics.IsMounted };
                        break;
                    case FileSystemInformationClass.FileFsSectorSizeInformation:
                        result = new FileFsSectorSizeInformation
                        {
                            LogicalBytesPerSector = 512,
                            PhysicalBytesPerSectorForAtomicity = 512,
                            PhysicalBytesPerSectorForPerformance = 512,
                            FileSystemEffectivePhysicalBytesPerSectorForAtomicity = 512
                        };
                        break;
                    default:
                        return NTStatus.STATUS_NOT_SUPPORTED;
                }
                return NTStatus.STATUS_SUCCESS;
            }
            catch (Exception ex)
            {
                return ToStatus(ex);
            }
        }

        public NTStatus SetFileSystemInformation(FileSystemInformation information)
        {
            return NTStatus.STATUS_NOT_SUPPORTED;
        }

        public NTStatus GetSecurityInformation(out SecurityDescriptor? result, object handle, SecurityInformation securityInformation)
        {
            result = null;
            return NTStatus.STATUS_NOT_SUPPORTED;
        }

        public NTStatus SetSecurityInformation(object handle, SecurityInformation securityInformation, SecurityDescriptor securityDescriptor)
        {
            return NTStatus.STATUS_NOT_SUPPORTED;
        }

        public NTStatus NotifyChange(out object? ioRequest, object handle, NotifyChangeFilter completionFilter, bool watchTree, int outputBufferSize, OnNotifyChangeCompleted onNotifyChangeCompleted, object context)
        {
            ioRequest = null;
            return NTStatus.STATUS_NOT_SUPPORTED;
        }

        public NTStatus Cancel(object ioRequest)
        {
            return NTStatus.STATUS_NOT_SUPPORTED;
        }

        public NTStatus DeviceIOControl(object handle, uint ctlCode, byte[] input, out byte[]? output, int maxOutputLength)
        {
            output = null;
            return NTStatus.STATUS_NOT_SUPPORTED;
        }

        /// <summary>
        /// Maps a share path (\dir\file) to a path under the shared folder; null when it would leave the folder
        /// </summary>
        private string? ToFullPath(string path)
        {
            string relative = path.Replace('\\', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
            string fullPath = Path.GetFullPath(Path.Combine(_root, relative)).TrimEnd(Path.DirectorySeparatorChar);
            if (fullPath.Length == 0)
            {
                fullPath = Path.DirectorySeparatorChar.ToString();
            }
            string root = _root.TrimEnd(Path.DirectorySeparatorChar);
            bool inside = fullPath == _root || fullPath == root || fullPath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal);
            return inside ? fullPath : null;
        }

        private static Regex ToRegex(string pattern)
        {
            // NT wildcards: * and ?, and the DOS forms < (star), > (question mark), " (dot)
            string expression = Regex.Escape(pattern)
                .Replace(@"\*", ".*").Replace(@"\?", ".")
                .Replace("<", ".*").Replace(">", ".?").Replace("\"", @"\.");
            if (pattern == "*.*")
            {
                expression = ".*";
            }
            return new Regex("^" + expression + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        private static QueryDirectoryFileInformation? ToDirectoryEntry(string name, FileSystemInfo info, FileInformationClass informationClass)
        {
            long endOfFile = EndOfFile(info);
            long allocationSize = AllocationSize(endOfFile);
            FileAttributes attributes = ToFileAttributes(info);
            return informationClass switch
            {
                FileInformationClass.FileDirectoryInformation => new FileDirectoryInformation
                {
                    CreationTime = info.CreationTimeUtc, LastAccessTime = info.LastAccessTimeUtc, LastWriteTime = info.LastWriteTimeUtc, ChangeTime = info.LastWriteTimeUtc,
                    EndOfFile = endOfFile, AllocationSize = allocationSize, FileAttributes = attributes, FileName = name
                },
                FileInformationClass.FileFullDirectoryInformation => new FileFullDirectoryInformation
                {
                    CreationTime = info.CreationTimeUtc, LastAccessTime = info.LastAccessTimeUtc, LastWriteTime = info.LastWriteTimeUtc, ChangeTime = info.LastWriteTimeUtc,
                    EndOfFile = endOfFile, AllocationSize = allocationSize, FileAttributes = attributes, FileName = name
                },
                FileInformationClass.FileIdFullDirectoryInformation => new FileIdFullDirectoryInformation
                {
                    CreationTime = info.CreationTimeUtc, LastAccessTime = info.LastAccessTimeUtc, LastWriteTime = info.LastWriteTimeUtc, ChangeTime = info.LastWriteTimeUtc,
                    EndOfFile = endOfFile, AllocationSize = allocationSize, FileAttributes = attributes, FileId = FileId(info.FullName), FileName = name
                },
                FileInformationClass.FileBothDirectoryInformation => new FileBothDirectoryInformation
                {
                    CreationTime = info.CreationTimeUtc, LastAccessTime = info.LastAccessTimeUtc, LastWriteTime = info.LastWriteTimeUtc, ChangeTime = info.LastWriteTimeUtc,
                    EndOfFile = endOfFile, AllocationSize = allocationSize, FileAttributes = attributes, ShortName = string.Empty, FileName = name
                },
                FileInformationClass.FileIdBothDirectoryInformation => new FileIdBothDirectoryInformation
                {
                    CreationTime = info.CreationTimeUtc, LastAccessTime = info.LastAccessTimeUtc, LastWriteTime = info.LastWriteTimeUtc, ChangeTime = info.LastWriteTimeUtc,
                    EndOfFile = endOfFile, AllocationSize = allocationSize, FileAttributes = attributes, ShortName = string.Empty, FileId = FileId(info.FullName), FileName = name
                },
                FileInformationClass.FileNamesInformation => new FileNamesInformation { FileName = name },
                _ => null
            };
        }

        private static FileBasicInformation BasicInformation(FileSystemInfo info)
        {
            return new FileBasicInformation
            {
                CreationTime = new SetFileTime(info.CreationTimeUtc),
                LastAccessTime = new SetFileTime(info.LastAccessTimeUtc),
                LastWriteTime = new SetFileTime(info.LastWriteTimeUtc),
                ChangeTime = new SetFileTime(info.LastWriteTimeUtc),
                FileAttributes = ToFileAttributes(info)
            };
        }

        private static FileStandardInformation StandardInformation(FileHandle fileHandle, long endOfFile)
        {
            return new FileStandardInformation
            {
                AllocationSize = AllocationSize(endOfFile),
                EndOfFile = endOfFile,
                NumberOfLinks = 1,
                DeletePending = fileHandle.DeletePending,
                Directory = fileHandle.IsDirectory
            };
        }

        private static long EndOfFile(FileSystemInfo info)
        {
            return info is FileInfo file ? file.Length : 0;
        }

        private static long AllocationSize(long endOfFile)
        {
            return (endOfFile + ClusterSize - 1) / ClusterSize * ClusterSize;
        }

        private static FileAttributes ToFileAttributes(FileSystemInfo info)
        {
            FileAttributes attributes = 0;
            if (info is DirectoryInfo)
            {
                attributes |= FileAttributes.Directory;
            }
            if ((info.Attributes & System.IO.FileAttributes.ReadOnly) != 0)
            {
                attributes |= FileAttributes.ReadOnly;
            }
            if ((info.Attributes & System.IO.FileAttributes.Hidden) != 0)
            {
                attributes |= FileAttributes.Hidden;
            }
            return attributes == 0 ? FileAttributes.Normal : attributes;
        }

        /// <summary>
        /// A stable id for a path (FNV-1a), as .NET shows no inode numbers
        /// </summary>
        private static ulong FileId(string fullPath)
        {
            ulong hash = 14695981039346656037;
            foreach (char c in fullPath)
            {
                hash = (hash ^ c) * 1099511628211;
            }
            return hash;
        }

        private static NTStatus ToStatus(Exception ex)
        {
            return ex switch
            {
                UnauthorizedAccessException => NTStatus.STATUS_ACCESS_DENIED,
                FileNotFoundException => NTStatus.STATUS_OBJECT_NAME_NOT_FOUND,
                DirectoryNotFoundException => NTStatus.STATUS_OBJECT_PATH_NOT_FOUND,
                PathTooLongException => NTStatus.STATUS_OBJECT_NAME_INVALID,
                IOException => NTStatus.STATUS_SHARING_VIOLATION,
                _ => NTStatus.STATUS_DATA_ERROR
            };
        }
    }
}
