namespace SelreTra.Models;

public enum TransferDirection { Upload, Download }

/// <summary>What to do when the target file is already there.</summary>
public enum ExistsAction { Ask, Overwrite, Resume, Skip }

public enum LogKind { Status, Error }

public enum Protocol { Ftp, FtpsExplicit, FtpsImplicit, Sftp }
