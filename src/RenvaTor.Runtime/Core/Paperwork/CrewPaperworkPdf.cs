namespace RenvaTor.Runtime.Core.Paperwork;

/// <summary>The rendered paperwork: the saved PDF bytes and how many pages it holds.</summary>
internal sealed record CrewPaperworkPdf(byte[] Bytes, int PageCount);
