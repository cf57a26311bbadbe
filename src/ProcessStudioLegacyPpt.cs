/*
 * Validates presentation uploads that arrive as JSON with base64 data, and only after they pass
 * opens them in desktop PowerPoint over COM. ConvertLegacyPptJson and RenderSlidesJson follow the
 * same path: Parse, then a fresh temp folder, then Input. Input checks the extension, decodes the
 * data, and runs either a compound-storage record walk for .ppt/.pot/.pps or a zip and XML scan
 * for package files. WithPresentation then opens the saved source and runs a callback on it. The
 * convert path saves an Open XML copy and re-scans it with the package rules, while the render
 * path exports each requested slide as a PNG. Every rejection is a ProcessStudioImportException
 * carrying a code, and the temp folder is removed in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml;

public static class ProcessStudioLegacyPpt {
  /// <summary>
  /// Size and count ceilings shared by decoding, package scanning, slide selection and response
  /// building; MaxResponseBytes also lifts the serializer's JSON length limit.
  /// </summary>
  public const int MaxInputBytes = 32 * 1024 * 1024, MaxResponseBytes = 48 * 1024 * 1024, MaxSlides = 200, MaxRenderedSlides = 32;
  /// <summary>
  /// Expected first eight bytes of a legacy file, compared one by one in ValidateLegacyHeader.
  /// </summary>
  static readonly byte[] OleMagic = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
  /// <summary>
  /// Opens a compound file from disk; the caller turns the returned HRESULT into an exception.
  /// </summary>
  [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
  static extern int StgOpenStorage(string path, IntPtr priority, uint mode, IntPtr exclude, uint reserved, out IStorage storage);
  /// <summary>
  /// Methods are declared in the native slot order because COM dispatches by position, so
  /// reordering them would call the wrong method.
  /// </summary>
  [ComImport, Guid("0000000b-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  interface IStorage {
    void CreateStream([MarshalAs(UnmanagedType.LPWStr)] string name, uint mode, uint reserved1, uint reserved2, out System.Runtime.InteropServices.ComTypes.IStream stream);
    void OpenStream([MarshalAs(UnmanagedType.LPWStr)] string name, IntPtr reserved1, uint mode, uint reserved2, out System.Runtime.InteropServices.ComTypes.IStream stream);
    void CreateStorage([MarshalAs(UnmanagedType.LPWStr)] string name, uint mode, uint reserved1, uint reserved2, out IStorage storage);
    void OpenStorage([MarshalAs(UnmanagedType.LPWStr)] string name, IntPtr priority, uint mode, IntPtr exclude, uint reserved, out IStorage storage);
    void CopyTo(uint count, IntPtr excluded, IntPtr names, IStorage target);
    void MoveElementTo([MarshalAs(UnmanagedType.LPWStr)] string name, IStorage target, [MarshalAs(UnmanagedType.LPWStr)] string newName, uint flags);
    void Commit(uint flags); void Revert(); void EnumElements(uint reserved1, IntPtr reserved2, uint reserved3, out IntPtr value);
    void DestroyElement([MarshalAs(UnmanagedType.LPWStr)] string name);
    void RenameElement([MarshalAs(UnmanagedType.LPWStr)] string name, [MarshalAs(UnmanagedType.LPWStr)] string newName);
    void SetElementTimes([MarshalAs(UnmanagedType.LPWStr)] string name, IntPtr created, IntPtr accessed, IntPtr modified);
    void SetClass(ref Guid clsid); void SetStateBits(uint bits, uint mask); void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG stat, uint flags);
  }
  /// <summary>
  /// A new serializer on each call, with MaxJsonLength raised to 48 MB so large base64 payloads can
  /// be both read and written.
  /// </summary>
  static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = MaxResponseBytes }; }
  /// <summary>
  /// Shared factory for the generic LEGACY_PPT_INVALID code, used for every structural or size
  /// rejection that has no more specific code.
  /// </summary>
  static ProcessStudioImportException Invalid(string message) { return new ProcessStudioImportException("LEGACY_PPT_INVALID", message); }
  /// <summary>
  /// Releases runtime callable wrappers only; null and plain objects are ignored, and release
  /// errors are swallowed so cleanup in finally blocks keeps going.
  /// </summary>
  static void Release(object value) { if (value != null && Marshal.IsComObject(value)) { try { Marshal.ReleaseComObject(value); } catch { } } }
  /// <summary>
  /// Requires a JSON object with exactly the named keys: the count check rejects extra keys and the
  /// loop rejects missing ones, so {data, extension, x} fails for a two-field request.
  /// </summary>
  static Dictionary<string, object> Parse(string request, string[] fields) {
    if (request == null || request.Length < 2 || request.Length > MaxResponseBytes) throw Invalid("가져올 PowerPoint 데이터 크기를 확인하세요.");
    Dictionary<string, object> body;
    // Any deserializer error, including a root that is not an object, is reported as one format
    // error.
    try { body = Serializer().Deserialize<Dictionary<string, object>>(request); } catch { throw Invalid("PowerPoint 변환 요청 형식이 올바르지 않습니다."); }
    if (body == null || body.Count != fields.Length) throw Invalid("PowerPoint 변환 요청 항목이 올바르지 않습니다.");
    foreach (string field in fields) if (!body.ContainsKey(field)) throw Invalid("PowerPoint 변환 요청 항목이 올바르지 않습니다.");
    return body;
  }
  public static byte[] DecodeInput(string encoded) {
    // The length ceiling is the base64 size of MaxInputBytes: (33554432 + 2) / 3 = 11184811, times
    // 4 = 44739244 characters. The multiple-of-four rule refuses unpadded input.
    if (string.IsNullOrEmpty(encoded) || encoded.Length > ((MaxInputBytes + 2) / 3) * 4 || encoded.Length % 4 != 0) throw Invalid("PowerPoint 파일은 32MB 이하만 가져올 수 있습니다.");
    // Whitespace and URL-safe characters are refused here, even though Convert.FromBase64String
    // itself would skip whitespace.
    foreach (char value in encoded) if (!((value >= 'A' && value <= 'Z') || (value >= 'a' && value <= 'z') || (value >= '0' && value <= '9') || value == '+' || value == '/' || value == '=')) throw Invalid("PowerPoint 파일 데이터 형식이 올바르지 않습니다.");
    byte[] bytes;
    try { bytes = Convert.FromBase64String(encoded); } catch { throw Invalid("PowerPoint 파일 데이터 형식이 올바르지 않습니다."); }
    // Re-encoding and comparing rejects strings that decode but are not in canonical form, such as
    // ones with non-zero trailing bits, so every accepted input has exactly one spelling.
    if (bytes.Length < 8 || bytes.Length > MaxInputBytes || Convert.ToBase64String(bytes) != encoded) throw Invalid("PowerPoint 파일 데이터 크기 또는 인코딩을 확인하세요.");
    return bytes;
  }
  /// <summary>
  /// Legacy extensions are always accepted, and package extensions only when legacyOnly is false.
  /// The comparison is exact, so a null or upper-case extension matches nothing and is rejected.
  /// </summary>
  public static string ValidateExtension(string extension, bool legacyOnly) {
    if (extension != ".ppt" && extension != ".pot" && extension != ".pps" && (legacyOnly || (extension != ".pptx" && extension != ".potx" && extension != ".ppsx"))) throw Invalid("PPT, POT, PPS 또는 PPTX 형식의 파일을 선택하세요.");
    return extension;
  }
  /// <summary>
  /// Requires at least 512 bytes and the OleMagic prefix before the file is written to disk and
  /// opened as storage.
  /// </summary>
  public static void ValidateLegacyHeader(byte[] bytes) {
    if (bytes == null || bytes.Length < 512 || bytes.Length > MaxInputBytes) throw Invalid("구형 PowerPoint 파일은 32MB 이하만 가져올 수 있습니다.");
    for (int index = 0; index < OleMagic.Length; index++) if (bytes[index] != OleMagic[index]) throw Invalid("올바른 구형 PowerPoint 파일이 아닙니다.");
  }
  /// <summary>
  /// Scans a zip package in memory without extracting it and throws on the first problem found. It
  /// runs both on uploads before PowerPoint opens them and on the converter's own output.
  /// </summary>
  public static void ValidateRenderPackage(byte[] bytes) {
    if (bytes == null || bytes.Length < 100 || bytes.Length > MaxInputBytes) throw Invalid("PPTX 파일은 32MB 이하만 가져올 수 있습니다.");
    try {
      using (MemoryStream stream = new MemoryStream(bytes, false))
      using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read)) {
        if (archive.Entries.Count < 3 || archive.Entries.Count > 4096) throw Invalid("PPTX 내부 항목 수를 확인하세요.");
        HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0; bool hasPresentation = false; int slides = 0;
        foreach (ZipArchiveEntry entry in archive.Entries) {
          string name = entry.FullName, lower = name.ToLowerInvariant();
          // Rejects backslashes, rooted or drive-style paths, any '..', and names repeated
          // case-insensitively, so two entries that differ only in case fail.
          if (name.Length == 0 || name.Contains("\\") || name.StartsWith("/") || name.Contains(":") || name.Contains("..") || !names.Add(name)) throw Invalid("PPTX 내부 경로가 올바르지 않습니다.");
          // Only the listed top-level areas are allowed; any other entry fails the whole package.
          if (name != "[Content_Types].xml" && !name.StartsWith("_rels/") && !name.StartsWith("ppt/") && !name.StartsWith("docProps/") && !name.StartsWith("customXml/")) throw Invalid("지원하지 않는 PPTX 내부 항목입니다.");
          total += entry.Length;
          // ZipArchiveEntry.Length is the uncompressed size, so this caps expansion at 32 MB per
          // entry and 128 MB in total, checked as entries are visited.
          if (total > 128 * 1024 * 1024 || entry.Length > MaxInputBytes) throw Invalid("PPTX 압축 해제 크기가 너무 큽니다.");
          // Name-based refusal of macro, ActiveX, web extension and external link parts, made
          // before any entry content is read.
          if (lower.Contains("vbaproject") || lower.Contains("activex") || lower.StartsWith("ppt/webextensions/") || lower.Contains("externallinks")) throw new ProcessStudioImportException("PPT_ACTIVE_CONTENT", "매크로·ActiveX·자동 외부 연결이 있는 파일은 미리 변환한 PPTX를 사용하세요.");
          if (name == "ppt/presentation.xml") hasPresentation = true;
          // Counts ppt/slides/slideN.xml parts; relationship files sit under ppt/slides/_rels/ and
          // so are not counted.
          if (name.StartsWith("ppt/slides/slide", StringComparison.Ordinal) && name.EndsWith(".xml", StringComparison.Ordinal)) slides++;
          // SVG entries are first loaded as a DOM so the full text of style elements can be
          // checked, then streamed again by the general XML pass below.
          if (lower.EndsWith(".svg")) {
            XmlDocument svg = new XmlDocument { XmlResolver = null };
            using (Stream entryStream = entry.Open())
            using (XmlReader reader = XmlReader.Create(entryStream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
              svg.Load(reader);
            foreach (XmlNode style in svg.SelectNodes("//*[local-name()='style']"))
              if (style.InnerText.IndexOf("@import", StringComparison.OrdinalIgnoreCase) >= 0 || ExternalCssUrl(style.InnerText)) throw new ProcessStudioImportException("PPT_EXTERNAL_RESOURCE", "SVG 스타일에 외부 리소스 연결이 있습니다. 이미지를 PNG로 저장한 뒤 다시 가져오세요.");
          }
          // Every XML-like part is streamed with DTDs prohibited and no resolver, so a DOCTYPE
          // makes XmlReader throw, and the outer catch reports that as invalid.
          if (name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".rels", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)) {
            using (Stream entryStream = entry.Open())
            using (XmlReader reader = XmlReader.Create(entryStream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })) {
              while (reader.Read()) if (reader.NodeType == XmlNodeType.Element) {
                if (lower.EndsWith(".svg")) {
                  // Script and foreignObject elements anywhere in an SVG are refused.
                  if (reader.LocalName == "script" || reader.LocalName == "foreignObject") throw new ProcessStudioImportException("PPT_ACTIVE_CONTENT", "실행 가능한 SVG 내용이 있습니다. 이미지를 PNG로 저장한 뒤 다시 가져오세요.");
                  // Checks each attribute for three things: an on* name; an href or src that is
                  // neither a fragment nor an inline PNG or JPEG data URL; and a value containing
                  // @import or an external url().
                  if (reader.HasAttributes) for (int a = 0; a < reader.AttributeCount; a++) {
                    reader.MoveToAttribute(a); string value = reader.Value.Trim();
                    if (reader.LocalName.StartsWith("on", StringComparison.OrdinalIgnoreCase)) throw new ProcessStudioImportException("PPT_ACTIVE_CONTENT", "이벤트 실행 코드가 있는 SVG 이미지는 PNG로 저장한 뒤 다시 가져오세요.");
                    if ((reader.LocalName == "href" || reader.LocalName == "src") && value.Length > 0 && !value.StartsWith("#") && !value.StartsWith("data:image/png;base64,", StringComparison.OrdinalIgnoreCase) && !value.StartsWith("data:image/jpeg;base64,", StringComparison.OrdinalIgnoreCase)) throw new ProcessStudioImportException("PPT_EXTERNAL_RESOURCE", "SVG 이미지에 외부 리소스 연결이 있습니다. 이미지를 PNG로 저장한 뒤 다시 가져오세요.");
                    if (value.IndexOf("@import", StringComparison.OrdinalIgnoreCase) >= 0 || ExternalCssUrl(value)) throw new ProcessStudioImportException("PPT_EXTERNAL_RESOURCE", "SVG 스타일에 외부 리소스 연결이 있습니다.");
                  }
                  // Moves the reader back to the element after the attribute loop, so LocalName
                  // below again names the element.
                  reader.MoveToElement();
                }
                // In [Content_Types].xml, an Override whose content type mentions macroEnabled
                // marks a macro document.
                if (reader.LocalName == "Override" && (reader.GetAttribute("ContentType") ?? "").IndexOf("macroEnabled", StringComparison.OrdinalIgnoreCase) >= 0) throw new ProcessStudioImportException("PPT_ACTIVE_CONTENT", "매크로가 포함된 문서는 먼저 일반 PPTX로 저장하세요.");
                if (reader.LocalName == "Relationship") {
                  string type = reader.GetAttribute("Type") ?? "";
                  if (type.EndsWith("/control", StringComparison.OrdinalIgnoreCase) || type.IndexOf("webextension", StringComparison.OrdinalIgnoreCase) >= 0 || type.EndsWith("/vbaProject", StringComparison.OrdinalIgnoreCase)) throw new ProcessStudioImportException("PPT_ACTIVE_CONTENT", "실행 가능한 추가 항목이 있는 문서는 미리 변환한 PPTX를 사용하세요.");
                  // External relationships pass only when their type ends with /hyperlink
                  // (ordinal, case-sensitive); every other external target is refused.
                  if (string.Equals(reader.GetAttribute("TargetMode"), "External", StringComparison.OrdinalIgnoreCase) && !type.EndsWith("/hyperlink", StringComparison.Ordinal)) throw new ProcessStudioImportException("PPT_EXTERNAL_RESOURCE", "자동 갱신될 수 있는 외부 연결이 있습니다. PowerPoint에서 연결을 제거하거나 포함하여 저장한 뒤 다시 가져오세요.");
                }
              }
            }
          }
        }
        // Checked after all entries are seen: a presentation part and 1 to 200 slide parts are
        // required.
        if (!hasPresentation || slides < 1 || slides > MaxSlides) throw Invalid("1~200페이지의 PowerPoint 문서를 선택하세요.");
      }
    } catch (ProcessStudioImportException) { throw; } catch { throw Invalid("PPTX 압축 파일 또는 내부 XML이 올바르지 않습니다."); }
  }
  /// <summary>
  /// Returns true if any url(...) in the text points to something other than a fragment or a data:
  /// URI. The capture stops at the first ')' and surrounding quotes are trimmed, so url('#g')
  /// yields #g and false, while url(img/a.png) yields true.
  /// </summary>
  static bool ExternalCssUrl(string value) {
    foreach (Match match in Regex.Matches(value, @"url\s*\(\s*([^)]*)\)", RegexOptions.IgnoreCase)) {
      string target = match.Groups[1].Value.Trim().Trim('\'', '"');
      if (!target.StartsWith("#") && !target.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) return true;
    }
    return false;
  }
  /// <summary>
  /// Exports the slide at shrinking sizes until the PNG is under 6 MB, trying a long side of 1920,
  /// 1280, 960 and then 640 pixels while keeping the aspect ratio. A 960 by 540 slide gives scale 2
  /// and 1920 by 1080 first, then 1280 by 720 if that file is too big. Each try overwrites the same
  /// output path.
  /// </summary>
  static byte[] ExportPng(dynamic slide, string output, double width, double height, out int pixelWidth, out int pixelHeight) {
    pixelWidth = 0; pixelHeight = 0;
    foreach (int longSide in new int[] { 1920, 1280, 960, 640 }) {
      double scale = longSide / Math.Max(width, height);
      int exportWidth = Math.Max(1, (int)Math.Round(width * scale)), exportHeight = Math.Max(1, (int)Math.Round(height * scale));
      slide.Export(output, "PNG", exportWidth, exportHeight);
      FileInfo rendered = new FileInfo(output);
      if (rendered.Length >= 6 * 1024 * 1024) continue;
      // A file under 24 bytes cannot hold the signature plus the width and height read below.
      if (rendered.Length < 24) throw new ProcessStudioImportException("PPT_RENDER_FAILED", "PowerPoint 페이지 이미지를 만들지 못했습니다.");
      byte[] bytes = File.ReadAllBytes(output); byte[] magic = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
      for (int index = 0; index < magic.Length; index++) if (bytes[index] != magic[index]) throw new ProcessStudioImportException("PPT_RENDER_FAILED", "PowerPoint 페이지 이미지를 만들지 못했습니다.");
      // Width and height are read as big-endian 32-bit values from bytes 16 to 19 and 20 to 23.
      // Values with the top bit set come out negative and fail the next check.
      pixelWidth = (bytes[16] << 24) | (bytes[17] << 16) | (bytes[18] << 8) | bytes[19]; pixelHeight = (bytes[20] << 24) | (bytes[21] << 16) | (bytes[22] << 8) | bytes[23];
      if (pixelWidth < 1 || pixelHeight < 1 || pixelWidth > 1920 || pixelHeight > 1920) throw new ProcessStudioImportException("PPT_RENDER_FAILED", "PowerPoint 페이지 이미지의 크기가 올바르지 않습니다.");
      return bytes;
    }
    // Reached only when even the 640-pixel export is 6 MB or more.
    throw new ProcessStudioImportException("PPT_RENDER_TOO_LARGE", "페이지 이미지가 너무 큽니다. PowerPoint에서 이미지 크기를 줄인 뒤 다시 가져오세요.");
  }
  /// <summary>
  /// Accepts any enumerable except a string, and each item must already be a boxed int. Indices are
  /// 1-based, unique and at most 200. A 33rd item is refused because the count check runs before
  /// the item is added.
  /// </summary>
  public static int[] ValidateSlideIndices(object value) {
    IEnumerable values = value as IEnumerable;
    if (values == null || value is string) throw Invalid("이미지로 가져올 페이지를 확인하세요.");
    List<int> slides = new List<int>(); HashSet<int> seen = new HashSet<int>();
    foreach (object item in values) {
      if (!(item is int)) throw Invalid("페이지 번호는 정수여야 합니다.");
      int slide = (int)item;
      if (slide < 1 || slide > MaxSlides || !seen.Add(slide) || slides.Count >= MaxRenderedSlides) throw Invalid("중복 없이 1~200페이지 중 최대 32페이지를 선택하세요.");
      slides.Add(slide);
    }
    // An empty list passes the loop untouched, so it is rejected here.
    if (slides.Count == 0) throw Invalid("이미지로 가져올 페이지를 선택하세요.");
    return slides.ToArray();
  }
  /// <summary>
  /// Reads a named stream fully into memory in chunks of up to 64 KB. The 4-byte unmanaged buffer
  /// receives each read's byte count and is zeroed first, so a call that writes nothing reads as 0.
  /// A 150000-byte stream takes reads of 65536, 65536 and 18928 bytes.
  /// </summary>
  static byte[] ReadCompoundStream(IStorage storage, string name) {
    System.Runtime.InteropServices.ComTypes.IStream stream = null; IntPtr readCount = Marshal.AllocHGlobal(4);
    try {
      storage.OpenStream(name, IntPtr.Zero, 0x10 | 0, 0, out stream);
      System.Runtime.InteropServices.ComTypes.STATSTG stat; stream.Stat(out stat, 1);
      // The reported size must be 8 bytes to 32 MB before the array is allocated.
      if (stat.cbSize < 8 || stat.cbSize > MaxInputBytes) throw Invalid("구형 PowerPoint 문서 스트림을 확인하세요.");
      byte[] all = new byte[(int)stat.cbSize];
      for (int offset = 0; offset < all.Length;) {
        int wanted = Math.Min(65536, all.Length - offset); byte[] chunk = new byte[wanted];
        Marshal.WriteInt32(readCount, 0); stream.Read(chunk, wanted, readCount);
        int read = Marshal.ReadInt32(readCount);
        // A zero-byte read before the end stops the loop as truncated rather than spinning
        // forever.
        if (read < 1 || read > wanted) throw Invalid("구형 PowerPoint 문서가 잘렸습니다.");
        Buffer.BlockCopy(chunk, 0, all, offset, read); offset += read;
      }
      return all;
    } finally { Marshal.FreeHGlobal(readCount); Release(stream); }
  }
  /// <summary>
  /// Opens the saved legacy file as compound storage, reads its two streams and validates their
  /// records. Storage errors become one invalid-file message, while import exceptions pass through
  /// unchanged.
  /// </summary>
  static void ValidateLegacyRecords(string path) {
    IStorage root = null;
    try {
      Marshal.ThrowExceptionForHR(StgOpenStorage(path, IntPtr.Zero, 0x20 | 0, IntPtr.Zero, 0, out root));
      byte[] presentation = ReadCompoundStream(root, "PowerPoint Document"), currentUser = ReadCompoundStream(root, "Current User");
      ValidateLegacyStreams(presentation, currentUser);
    } catch (ProcessStudioImportException) { throw; } catch { throw Invalid("구형 PowerPoint 문서 스트림을 읽지 못했습니다. 암호를 해제하거나 PowerPoint에서 PPTX로 저장하세요."); }
    finally { Release(root); }
  }
  /// <summary>
  /// Returns the offset just past a record, which has an 8-byte header whose bytes 4 to 7 hold the
  /// body length. At offset 100 with length 20 the result is 128. Both header and body must lie
  /// inside the array, which also keeps the int cast from overflowing.
  /// </summary>
  static int RecordEnd(byte[] bytes, int offset) {
    if (offset < 0 || offset > bytes.Length - 8) throw Invalid("구형 PowerPoint 내부 참조가 범위를 벗어났습니다.");
    uint length = BitConverter.ToUInt32(bytes, offset + 4);
    if (length > (uint)(bytes.Length - offset - 8)) throw Invalid("구형 PowerPoint 내부 레코드가 잘렸습니다.");
    return offset + 8 + (int)length;
  }
  /// <summary>
  /// Reads the 16-bit record type from header bytes 2 and 3, little-endian. Callers bound the
  /// offset first, through RecordEnd or a length check.
  /// </summary>
  static int RecordType(byte[] bytes, int offset) { return bytes[offset + 2] | (bytes[offset + 3] << 8); }
  /// <summary>
  /// Walks the edit chain that the Current User stream points to, builds a directory from object id
  /// to offset, then scans every referenced record. Each edit gives the offsets of its persist
  /// directory and of the previous edit, and both must lie before the current edit, so offsets
  /// strictly fall and the loop ends. Ids met earlier in the walk win, because only missing keys
  /// are added.
  /// </summary>
  public static void ValidateLegacyStreams(byte[] bytes, byte[] currentUser) {
    // Current User must hold at least 28 bytes and start with a record of the expected type whose
    // body reaches byte 28, since fields at 12 and 16 are read next.
    if (bytes == null || currentUser == null || bytes.Length > MaxInputBytes || currentUser.Length < 28 || RecordType(currentUser, 0) != 0xFF6 || RecordEnd(currentUser, 0) < 28) throw Invalid("구형 PowerPoint의 현재 편집 정보를 확인하세요.");
    uint encrypted = BitConverter.ToUInt32(currentUser, 12);
    // One specific value in this field is reported as encryption; any value other than the
    // expected one is reported as invalid.
    if (encrypted == 0xF3D1C4DF) throw new ProcessStudioImportException("PPT_ENCRYPTED", "암호화된 구형 문서는 PowerPoint에서 암호를 해제한 PPTX로 저장하세요.");
    if (encrypted != 0xE391C05F) throw Invalid("구형 PowerPoint의 현재 편집 정보가 올바르지 않습니다.");
    // documentPersist stays 0 until an edit record supplies it, so only the first edit in the
    // chain sets it.
    uint offsetToEdit = BitConverter.ToUInt32(currentUser, 16), documentPersist = 0; var seenUserEdits = new HashSet<int>();
    Dictionary<uint, int> directory = new Dictionary<uint, int>();
    while (offsetToEdit != 0) {
      if (offsetToEdit > int.MaxValue) throw Invalid("구형 PowerPoint 편집 참조가 올바르지 않습니다.");
      int userEdit = (int)offsetToEdit, userEditEnd = RecordEnd(bytes, userEdit);
      // Each edit must have the expected type, a body of at least 28 bytes (36 with the header),
      // and an offset not seen before; the set also caps the chain at 1024 edits.
      if (RecordType(bytes, userEdit) != 0xFF5 || userEditEnd - userEdit < 36 || !seenUserEdits.Add(userEdit) || seenUserEdits.Count > 1024) throw Invalid("구형 PowerPoint 편집 기록이 올바르지 않습니다.");
      if (documentPersist == 0) documentPersist = BitConverter.ToUInt32(bytes, userEdit + 24);
      uint persistOffset = BitConverter.ToUInt32(bytes, userEdit + 20);
      if (persistOffset >= offsetToEdit) throw Invalid("구형 PowerPoint 개체 목록의 위치가 올바르지 않습니다.");
      int persist = (int)persistOffset, persistEnd = RecordEnd(bytes, persist);
      // The persist directory must start before its edit record and end no later than it.
      if (RecordType(bytes, persist) != 0x1772 || persistEnd > userEdit) throw Invalid("구형 PowerPoint 개체 목록이 올바르지 않습니다.");
      for (int cursor = persist + 8; cursor < persistEnd;) {
        if (persistEnd - cursor < 4) throw Invalid("구형 PowerPoint 개체 목록이 잘렸습니다.");
        // Each entry packs a start id in the low 20 bits and a count in the high 12, followed by
        // count 4-byte offsets; 0x00300005 gives ids 5, 6 and 7 with three offsets. Ids must stay
        // below 0xFFFFF, the offsets must fit in the rest of the directory, and the whole
        // directory is capped at 200000 ids.
        uint persistInfo = BitConverter.ToUInt32(bytes, cursor), firstId = persistInfo & 0x000FFFFF;
        int count = (int)(persistInfo >> 20); cursor += 4;
        if (firstId == 0 || firstId > 0xFFFFE || count < 1 || firstId + (long)count > 0xFFFFF || count > (persistEnd - cursor) / 4 || directory.Count + count > 200000) throw Invalid("구형 PowerPoint 개체 목록이 올바르지 않습니다.");
        for (int offset = 0; offset < count; offset++) {
          uint offsetSource = BitConverter.ToUInt32(bytes, cursor); cursor += 4;
          // Listed objects must lie before the directory that lists them.
          if (offsetSource >= persistOffset) throw Invalid("구형 PowerPoint 개체 참조가 범위를 벗어났습니다.");
          uint objectId = firstId + (uint)offset;
          if (!directory.ContainsKey(objectId)) directory.Add(objectId, (int)offsetSource);
        }
      }
      uint previous = BitConverter.ToUInt32(bytes, userEdit + 16);
      if (previous >= offsetToEdit && previous != 0) throw Invalid("구형 PowerPoint 편집 기록이 순환합니다.");
      offsetToEdit = previous;
    }
    int document;
    // The directory entry for the document id must point to a record of the expected type.
    if (documentPersist == 0 || !directory.TryGetValue(documentPersist, out document) || RecordType(bytes, document) != 0x03E8) throw Invalid("구형 PowerPoint 본문을 찾지 못했습니다.");
    HashSet<int> scannedTargets = new HashSet<int>(); int recordBudget = 0;
    // Each distinct target is scanned once, from its start to the end its own header gives, with
    // one shared budget of 200000 records across all scans.
    foreach (int target in directory.Values) if (scannedTargets.Add(target)) ScanLegacyRecords(bytes, target, RecordEnd(bytes, target), 0, ref recordBudget);
  }
  /// <summary>
  /// Recursively scans records in [start, end) and throws on types reported as linked objects or
  /// ActiveX controls. A record whose first byte has 0x0F in its low four bits is descended into
  /// one level deeper. Depth over 64 or more than 200000 records overall is refused.
  /// </summary>
  public static void ScanLegacyRecords(byte[] bytes, int start, int end, int depth, ref int count) {
    if (bytes == null || start < 0 || end > bytes.Length || start > end || depth > 64) throw Invalid("구형 PowerPoint 내부 구조가 올바르지 않습니다.");
    int offset = start;
    while (offset < end) {
      if (end - offset < 8 || ++count > 200000) throw Invalid("구형 PowerPoint 내부 구조가 너무 복잡하거나 잘렸습니다.");
      uint version = (uint)(bytes[offset] & 0x0F), length = BitConverter.ToUInt32(bytes, offset + 4);
      int type = bytes[offset + 2] | (bytes[offset + 3] << 8);
      if (length > (uint)(end - offset - 8)) throw Invalid("구형 PowerPoint 내부 레코드가 잘렸습니다.");
      if (type == 0x0FCE || type == 0x0FD1) throw new ProcessStudioImportException("PPT_EXTERNAL_RESOURCE", "자동 갱신될 수 있는 연결된 OLE 개체가 있습니다. PowerPoint에서 연결을 제거하거나 포함하여 저장하세요.");
      if (type == 0x0FEE || type == 0x0FFB) throw new ProcessStudioImportException("PPT_ACTIVE_CONTENT", "ActiveX 컨트롤이 있는 구형 문서는 먼저 일반 PPTX로 저장하세요.");
      // length is at most end - offset - 8 here, so next stays at or before end and nested bodies
      // never pass the parent's range.
      int next = offset + 8 + (int)length;
      if (version == 0x0F && length != 0) ScanLegacyRecords(bytes, offset + 8, next, depth + 1, ref count);
      offset = next;
    }
  }
  /// <summary>
  /// Makes a uniquely named folder under the temp path with a GUID suffix, and refuses it if the
  /// folder turns out to be a reparse point.
  /// </summary>
  static string CreateTempDirectory() {
    string directory = Path.Combine(Path.GetTempPath(), "process-studio-import-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(directory);
    if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw Invalid("임시 변환 폴더를 준비하지 못했습니다.");
    return directory;
  }
  /// <summary>
  /// Deletes top-level files one by one, then the folder non-recursively. Every failure is ignored
  /// so cleanup cannot replace the caller's result or exception.
  /// </summary>
  static void Cleanup(string directory) {
    if (directory == null) return;
    try { foreach (string file in Directory.GetFiles(directory)) { try { File.Delete(file); } catch { } } Directory.Delete(directory, false); } catch { }
  }
  /// <summary>
  /// Validates the extension and data of a parsed body and returns the decoded bytes. Legacy files
  /// are written to the temp folder as source plus extension because the record check opens them
  /// from disk. Package files are checked in memory and written later by WithPresentation.
  /// </summary>
  static byte[] Input(Dictionary<string, object> body, string directory, bool legacyOnly, out string extension) {
    extension = ValidateExtension(body["extension"] as string, legacyOnly);
    byte[] data = DecodeInput(body["data"] as string);
    if (extension == ".ppt" || extension == ".pot" || extension == ".pps") {
      ValidateLegacyHeader(data);
      string temp = Path.Combine(directory, "source" + extension);
      File.WriteAllBytes(temp, data);
      ValidateLegacyRecords(temp);
    } else ValidateRenderPackage(data);
    return data;
  }
  /// <summary>
  /// Opens the source in PowerPoint, runs operation on the open presentation and returns its
  /// result, always closing the document and restoring application settings afterwards. The calling
  /// thread must be STA. A running instance is reused when GetActiveObject finds one; otherwise one
  /// is created here.
  /// </summary>
  static T WithPresentation<T>(string directory, string extension, byte[] input, Func<dynamic, T> operation) {
    if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA) throw new ProcessStudioImportException("PPT_STA_REQUIRED", "Windows 연결 도구를 다시 실행하세요.");
    if (!ProcessStudioNative.PowerPointAvailable) throw new ProcessStudioImportException("POWERPOINT_REQUIRED", "Windows 데스크톱 PowerPoint가 필요합니다.");
    string source = Path.Combine(directory, "source" + extension);
    // For legacy input the file already exists from Input, so it is not written again.
    if (!File.Exists(source)) File.WriteAllBytes(source, input);
    dynamic application = null, presentation = null, window = null, presentations = null;
    bool createdApp = false, securityChanged = false, alertsChanged = false;
    int originalSecurity = 0, originalAlerts = 0;
    try {
      try { application = Marshal.GetActiveObject("PowerPoint.Application"); } catch (COMException) { application = Activator.CreateInstance(Type.GetTypeFromProgID("PowerPoint.Application")); createdApp = true; }
      // The active window, if any, is remembered so it can be reactivated once the import
      // finishes.
      try { window = application.ActiveWindow; } catch { }
      originalSecurity = (int)application.AutomationSecurity;
      // Each flag is set right after its original value is read, so the finally block restores
      // only values that were actually captured.
      securityChanged = true;
      originalAlerts = (int)application.DisplayAlerts;
      alertsChanged = true;
      application.DisplayAlerts = 1;
      presentations = application.Presentations;
      try {
        // AutomationSecurity is changed only around Open and put back in the inner finally right
        // after it, whether or not Open succeeds.
        application.AutomationSecurity = 3;
        presentation = presentations.Open(source, -1, 0, 0);
      } finally {
        if (securityChanged) { application.AutomationSecurity = originalSecurity; securityChanged = false; }
      }
      if (presentation == null) throw new ProcessStudioImportException("PPT_OPEN_FAILED", "PowerPoint에서 문서를 열지 못했습니다.");
      return operation(presentation);
    } catch (ProcessStudioImportException) { throw; } catch { throw new ProcessStudioImportException("PPT_CONVERSION_FAILED", "PowerPoint에서 변환하지 못했습니다. 암호·보호 보기·파일 차단 또는 문서 손상을 확인하고 PPTX로 다시 저장하세요."); }
    finally {
      // Marks the document as saved before closing it. Errors are swallowed so the wrapper is
      // still released.
      if (presentation != null) { try { presentation.Saved = -1; presentation.Close(); } catch { } Release(presentation); }
      if (application != null) {
        if (securityChanged) { try { application.AutomationSecurity = originalSecurity; } catch { } }
        if (alertsChanged) { try { application.DisplayAlerts = originalAlerts; } catch { } }
      }
      if (window != null) { try { window.Activate(); } catch { } Release(window); }
      Release(presentations);
      // Quit is attempted only for an instance created here, and only when it has no presentations
      // left open.
      if (application != null) { try { if (createdApp && (int)application.Presentations.Count == 0) application.Quit(); } catch { } Release(application); }
    }
  }
  /// <summary>
  /// Reads slide size and slide count, and refuses sizes outside 1 to 4032 or counts outside 1 to
  /// 200. The explicit NaN tests are needed because NaN fails every comparison and would otherwise
  /// pass the range checks.
  /// </summary>
  static void Dimensions(dynamic presentation, out double width, out double height, out int count) {
    width = (double)presentation.PageSetup.SlideWidth; height = (double)presentation.PageSetup.SlideHeight; count = (int)presentation.Slides.Count;
    if (width < 1 || width > 4032 || height < 1 || height > 4032 || double.IsNaN(width) || double.IsNaN(height) || count < 1 || count > MaxSlides) throw Invalid("문서 크기 또는 페이지 수가 지원 범위를 넘습니다.");
  }
  /// <summary>
  /// Converts a legacy file to an Open XML package and returns it as base64 with slide size, count
  /// and source format, for example sourceFormat ppt for .ppt. The temp folder is removed only
  /// after WithPresentation has closed the document.
  /// </summary>
  public static string ConvertLegacyPptJson(string request) {
    Dictionary<string, object> body = Parse(request, new[] { "data", "extension" }); string directory = null;
    try {
      directory = CreateTempDirectory(); string extension; byte[] input = Input(body, directory, true, out extension);
      return WithPresentation(directory, extension, input, delegate(dynamic presentation) {
        double width, height; int count; Dimensions(presentation, out width, out height, out count);
        string output = Path.Combine(directory, "converted.pptx"); const int PpSaveAsOpenXmlPresentation = 24; presentation.SaveCopyAs(output, PpSaveAsOpenXmlPresentation);
        // The 32 MB limit is checked on disk before the file is read into memory.
        FileInfo file = new FileInfo(output); if (file.Length > MaxInputBytes) throw Invalid("변환된 PPTX가 32MB를 넘습니다.");
        // The converted package must pass the same scan as an uploaded one before it is returned.
        byte[] converted = File.ReadAllBytes(output); ValidateRenderPackage(converted);
        return Serializer().Serialize(new { ok = true, pptx = Convert.ToBase64String(converted), width = width, height = height, slides = count, sourceFormat = extension.Substring(1) });
      });
    } finally { Cleanup(directory); }
  }
  public static string RenderSlidesJson(string request) {
    // Slide indices are validated before any temp folder is created or file is decoded.
    Dictionary<string, object> body = Parse(request, new[] { "data", "extension", "slideIndices" }); int[] indices = ValidateSlideIndices(body["slideIndices"]); string directory = null;
    try {
      directory = CreateTempDirectory(); string extension; byte[] input = Input(body, directory, false, out extension);
      return WithPresentation(directory, extension, input, delegate(dynamic presentation) {
        double width, height; int count; Dimensions(presentation, out width, out height, out count);
        // Every index is checked against the real slide count before any export, so a bad index
        // fails without partial work.
        foreach (int index in indices) if (index > count) throw Invalid("요청한 페이지가 문서에 없습니다.");
        var images = new List<object>(); long encodedTotal = 0;
        foreach (int index in indices) {
          dynamic slide = null;
          try {
            slide = presentation.Slides.Item(index);
            // Each slide gets its own slide-N.png in the temp folder, and Cleanup removes them all
            // at the end.
            string output = Path.Combine(directory, "slide-" + index + ".png"); int pixelWidth, pixelHeight; byte[] bytes = ExportPng(slide, output, width, height, out pixelWidth, out pixelHeight);
            // The running total of raw PNG bytes across all slides is capped at 32 MB; the base64
            // text built from them is larger.
            encodedTotal += bytes.Length; if (encodedTotal > MaxInputBytes) throw new ProcessStudioImportException("PPT_RENDER_TOO_LARGE", "페이지 이미지가 너무 큽니다. 가져올 페이지를 나눠서 선택하세요.");
            images.Add(new { slideIndex = index, dataUrl = "data:image/png;base64," + Convert.ToBase64String(bytes), width = width, height = height, pixelWidth = pixelWidth, pixelHeight = pixelHeight });
          } finally { Release(slide); }
        }
        string json = Serializer().Serialize(new { ok = true, slides = images, width = width, height = height, slideCount = count });
        // The final check measures the whole response in UTF-8 bytes against 48 MB, since the JSON
        // adds field text on top of the base64 data.
        if (Encoding.UTF8.GetByteCount(json) > MaxResponseBytes) throw new ProcessStudioImportException("PPT_RENDER_TOO_LARGE", "페이지 이미지 응답이 너무 큽니다. 페이지를 나눠서 선택하세요.");
        return json;
      });
    } finally { Cleanup(directory); }
  }
}
