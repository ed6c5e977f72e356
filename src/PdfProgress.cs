namespace MyDataDocs.Core;

/// <summary>Progress of a PDF download run: how many are done, out of how many, and the document just handled.</summary>
public sealed record PdfProgress(int Done, int Total, DocRecord Doc);
