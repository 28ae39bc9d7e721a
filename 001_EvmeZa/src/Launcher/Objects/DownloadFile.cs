/*
 * Holds one download's id, name, path, declared length and DoPack byte, along with a growable byte
 * buffer that starts empty and is filled by callers.
 */
using System.Collections.Generic;

namespace EvmeZa.Launcher.Objects;

public sealed class DownloadFile
{
  private uint _fileId;
  private string? _fileName;
  private string? _filePath;
  /// <summary>
  /// Stored exactly as given; nothing here checks it against the number of bytes in FileBuffer.
  /// </summary>
  private uint _fileLength;
  private byte _doPack;
  /// <summary>
  /// Initialized to an empty list, so FileBuffer can be appended to without a separate assignment.
  /// </summary>
  private List<byte> _fileBuffer = new();

  public uint FileId
  {
    get
    {
      return _fileId;
    }
    set
    {
      _fileId = value;
    }
  }

  public string? FileName
  {
    get
    {
      return _fileName;
    }
    set
    {
      _fileName = value;
    }
  }

  public string? FilePath
  {
    get
    {
      return _filePath;
    }
    set
    {
      _filePath = value;
    }
  }

  public uint FileLength
  {
    get
    {
      return _fileLength;
    }
    set
    {
      _fileLength = value;
    }
  }

  public byte DoPack
  {
    get
    {
      return _doPack;
    }
    set
    {
      _doPack = value;
    }
  }

  public List<byte> FileBuffer
  {
    get
    {
      return _fileBuffer;
    }
    set
    {
      _fileBuffer = value;
    }
  }

  /// <summary>
  /// Copies each argument through its property setter and leaves FileBuffer as its empty initial
  /// list.
  /// </summary>
  public DownloadFile(
    uint fileId,
    string fileName,
    string filePath,
    uint fileLength,
    byte doPack
  )
  {
    FileId = fileId;
    FileName = fileName;
    FilePath = filePath;
    FileLength = fileLength;
    DoPack = doPack;
  }
}
