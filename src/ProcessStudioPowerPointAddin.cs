/*
 * Validates a task-pane add-in manifest, saves it in a per-user folder under local application
 * data, and points the current user's Office developer registry value at it. It can also build a
 * starter presentation that opens the pane. Register drives the flow: CreatePlan runs
 * ValidateManifest and fixes the paths, and BuildStarterPresentation converts the starter before
 * anything is written. Capture then snapshots the registry values, files are written atomically,
 * every registry view is set, and GetStatus re-reads all of it to confirm. Any failure triggers
 * Restore and RestoreFile, which put back the earlier registry values and file bytes before the
 * exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;
using Microsoft.Win32;

// PowerPoint Web Add-in 등록과 시작 문서 변환을 담당합니다.
// 관리자 권한, 콘텐츠 파일 실행, 텍스트 대체 방식은 사용하지 않습니다.
public static class ProcessStudioPowerPointAddin
{
    /// <summary>
    /// The manifest must carry this Id. It is also the registry value name and the reference id in
    /// the starter presentation, so all three must agree.
    /// </summary>
    public const string AddinId = "69f4ad5e-5390-4f29-a944-a83eb2459362";
    /// <summary>
    /// Opened under HKEY_CURRENT_USER in each view from Views(); nothing here writes machine-wide
    /// keys.
    /// </summary>
    public const string RegistryPath = @"Software\Microsoft\Office\16.0\Wef\Developer";
    private const string ManifestName = "ProcessStudio-addin.xml";
    private const string StarterName = "ProcessStudio-Start.pptx";
    private const string OfficeNamespace = "http://schemas.microsoft.com/office/appforoffice/1.1";
    private const string RelationshipNamespace = "http://schemas.openxmlformats.org/package/2006/relationships";
    private const string ContentTypeNamespace = "http://schemas.openxmlformats.org/package/2006/content-types";
    /// <summary>
    /// TrustedUrl compares hosts with this list exactly, ignoring case, so a subdomain such as
    /// a.studio-web.example is not accepted.
    /// </summary>
    private static readonly string[] Hosts = {
        "studio-web.example",
        "studio-hosting.example",
        "builder-web.example",
        "builder-hosting.example"
    };

    public sealed class ManifestInfo
    {
        public string id;
        public string version;
        public string sourceLocation;
    }

    public sealed class RegistrationResult
    {
        public bool available;
        public bool registered;
        public bool needsOfficeRestart;
        public bool starterOpenDeferred;
        public string method = "current-user-registry";
        public string manifestPath;
        public string starterPath;
        public string manifestVersion;
        public string error = "";
    }

    public sealed class RegistrationPlan
    {
        public string directory;
        public string manifestPath;
        public string starterPath;
        public string registryPath;
        public string valueName;
        public string version;
        public string sourceLocation;
    }

    /// <summary>
    /// Holds one registry view's value from before Register changed it, so Restore can write it
    /// back or delete it.
    /// </summary>
    private sealed class RegistrySnapshot
    {
        public RegistryView View;
        public bool Exists;
        // 기존 런타임 타입(REG_SZ 또는 REG_EXPAND_SZ)을 그대로 복원한다.
        public object Value;
        /// <summary>
        /// Read only when Exists is true; Restore passes it to SetValue so the value keeps its
        /// type.
        /// </summary>
        public RegistryValueKind Kind;
    }

    /// <summary>
    /// DTDs are prohibited and there is no resolver, so external entities and DTD expansion are
    /// refused. Input over 2,097,152 characters makes the reader throw, which also applies to
    /// package parts.
    /// </summary>
    private static XmlDocument ReadXml(string value)
    {
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 2097152L
        };
        var doc = new XmlDocument { XmlResolver = null };
        using (var reader = XmlReader.Create(new StringReader(value), settings)) doc.Load(reader);
        return doc;
    }

    private static string NodeText(XmlDocument doc, XmlNamespaceManager ns, string path)
    {
        XmlNode node = doc.SelectSingleNode(path, ns);
        // A missing node gives an empty string, which the later checks then reject.
        return node == null ? "" : node.InnerText.Trim();
    }

    private static bool TrustedUrl(string value)
    {
        Uri url;
        return Uri.TryCreate(value, UriKind.Absolute, out url) &&
               url.Scheme == Uri.UriSchemeHttps &&
               String.IsNullOrEmpty(url.UserInfo) &&
               url.IsDefaultPort &&
               Array.Exists(Hosts, host => String.Equals(host, url.Host, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Throws InvalidDataException at the first broken rule and otherwise returns the id, version
    /// and source address. Callers rely on this throwing before any file or registry change.
    /// </summary>
    public static ManifestInfo ValidateManifest(string xml)
    {
        // Blank text, or text longer than 1,048,576 characters, is refused before parsing.
        if (String.IsNullOrWhiteSpace(xml) || xml.Length > 1048576)
            throw new InvalidDataException("PowerPoint 등록 XML의 크기를 확인하세요.");
        XmlDocument doc = ReadXml(xml);
        var ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("o", OfficeNamespace);
        XmlElement root = doc.DocumentElement;
        // The root must be OfficeApp in the 1.1 namespace with xsi:type TaskPaneApp, so other
        // add-in types are refused.
        if (root == null || root.LocalName != "OfficeApp" || root.NamespaceURI != OfficeNamespace ||
            root.GetAttribute("type", "http://www.w3.org/2001/XMLSchema-instance") != "TaskPaneApp")
            throw new InvalidDataException("Process Studio 작업창 등록 XML이 아닙니다.");
        string id = NodeText(doc, ns, "/o:OfficeApp/o:Id");
        string version = NodeText(doc, ns, "/o:OfficeApp/o:Version");
        if (!String.Equals(id, AddinId, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("다른 추가 기능은 이 설치 프로그램으로 등록할 수 없습니다.");
        Version parsed;
        if (!Version.TryParse(version, out parsed) || parsed.Major < 0 || parsed.Minor < 0 || parsed.Build < 0 || parsed.Revision < 0)
            throw new InvalidDataException("추가 기능 버전은 네 자리 숫자 형식이어야 합니다.");
        XmlNodeList hosts = doc.SelectNodes("/o:OfficeApp/o:Hosts/o:Host", ns);
        // There must be exactly one Host element, and its Name must be Presentation.
        if (hosts.Count != 1 || ((XmlElement)hosts[0]).GetAttribute("Name") != "Presentation")
            throw new InvalidDataException("PowerPoint 전용 추가 기능 XML이 필요합니다.");
        XmlElement location = doc.SelectSingleNode("/o:OfficeApp/o:DefaultSettings/o:SourceLocation", ns) as XmlElement;
        string sourceLocation = location == null ? "" : location.GetAttribute("DefaultValue");
        if (!TrustedUrl(sourceLocation))
            throw new InvalidDataException("등록 XML의 Process Studio HTTPS 주소를 확인하세요.");
        // Every element is scanned, not only the expected paths, so an address inside any nested
        // override is checked as well.
        foreach (XmlElement element in doc.GetElementsByTagName("*"))
        {
            string value = "";
            if (element.LocalName == "IconUrl" || element.LocalName == "HighResolutionIconUrl" ||
                element.LocalName == "SourceLocation" || element.LocalName == "SupportUrl" ||
                element.LocalName == "Image" || element.LocalName == "Url")
                value = element.GetAttribute("DefaultValue");
            // Listed elements without a DefaultValue attribute are skipped; any non-empty value
            // must pass TrustedUrl.
            if (value.Length > 0 && !TrustedUrl(value))
                throw new InvalidDataException("등록 XML에 허용되지 않은 웹 주소가 있습니다.");
            // AppDomain keeps its address as inner text, so it is checked separately, and an empty
            // one fails.
            if (element.LocalName == "AppDomain" && !TrustedUrl(element.InnerText.Trim()))
                throw new InvalidDataException("등록 XML의 앱 도메인을 확인하세요.");
        }
        return new ManifestInfo { id = AddinId, version = version, sourceLocation = sourceLocation };
    }

    /// <summary>
    /// Only computes paths and values, without touching disk or registry.
    /// </summary>
    public static RegistrationPlan CreatePlan(string manifestXml, string localApplicationData)
    {
        ManifestInfo manifest = ValidateManifest(manifestXml);
        if (String.IsNullOrWhiteSpace(localApplicationData)) throw new ArgumentException("사용자 설치 폴더가 필요합니다.");
        // Trailing separators are stripped so the prefix test below compares paths in the same
        // form.
        string localRoot = Path.GetFullPath(localApplicationData).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string directory = Path.GetFullPath(Path.Combine(localRoot, "ProcessStudio", "Addin"));
        // The separator after localRoot stops a sibling folder such as C:\Local2 from matching the
        // root C:\Local.
        if (!directory.StartsWith(localRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("설치 폴더가 사용자 폴더 밖에 있습니다.");
        return new RegistrationPlan
        {
            directory = directory,
            manifestPath = Path.Combine(directory, ManifestName),
            starterPath = Path.Combine(directory, StarterName),
            registryPath = RegistryPath,
            valueName = AddinId,
            version = manifest.version,
            sourceLocation = manifest.sourceLocation
        };
    }

    private static string LocalRoot()
    {
        return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    }

    /// <summary>
    /// On 64-bit Windows both registry views are read and written, so 64-bit and 32-bit Office both
    /// find the value. Elsewhere only the default view is used.
    /// </summary>
    private static RegistryView[] Views()
    {
        return Environment.Is64BitOperatingSystem
            ? new[] { RegistryView.Registry64, RegistryView.Registry32 }
            : new[] { RegistryView.Default };
    }

    // PowerPoint 시작 시각이 매니페스트가 쓰여진 시각보다 이른 기존 프로세스가
    // 보이면 재시작 필요로 본다. 프로세스를 종료하거나 재시작하지 않는다.
    private static bool OfficeOpenedBefore(DateTime manifestWritten)
    {
        try
        {
            // Each Process is disposed after its start time, converted to UTC, is compared with
            // the manifest write time.
            foreach (Process process in Process.GetProcessesByName("POWERPNT"))
            using (process)
            {
                try { if (process.StartTime.ToUniversalTime() < manifestWritten) return true; }
                catch { return true; }
            }
            return false;
        }
        catch { return true; }
    }

    private static bool Available()
    {
        // A registered PowerPoint.Application ProgID is taken as the sign that desktop PowerPoint
        // is present. The type is only looked up, never created.
        return Type.GetTypeFromProgID("PowerPoint.Application") != null;
    }

    private static RegistrationResult NewResult()
    {
        // Builds the same folder as CreatePlan but skips its checks, since it only reports where
        // the files belong.
        string directory = Path.Combine(LocalRoot(), "ProcessStudio", "Addin");
        return new RegistrationResult
        {
            available = Available(),
            manifestPath = Path.Combine(directory, ManifestName),
            starterPath = Path.Combine(directory, StarterName),
            needsOfficeRestart = false
        };
    }

    /// <summary>
    /// Never throws. A missing file or an unmatched registry value gives not-registered; an invalid
    /// stored manifest or any file or registry error gives registration-unavailable.
    /// </summary>
    public static RegistrationResult GetStatus()
    {
        RegistrationResult result = NewResult();
        try
        {
            if (!File.Exists(result.manifestPath))
            {
                result.error = "not-registered";
                return result;
            }
            // The stored file is validated again, so a manifest edited after registration is
            // reported as unavailable.
            ManifestInfo manifest = ValidateManifest(File.ReadAllText(result.manifestPath, Encoding.UTF8));
            result.manifestVersion = manifest.version;
            // Uses the file's last write time. A manifest that Register left unchanged keeps its
            // older time.
            result.needsOfficeRestart = OfficeOpenedBefore(File.GetLastWriteTimeUtc(result.manifestPath));
            bool bothViews = true;
            foreach (RegistryView view in Views())
            using (RegistryKey bits = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view))
            using (RegistryKey key = bits.OpenSubKey(RegistryPath, writable: false))
            {
                // Reads the stored string without expanding environment names, then normalises
                // both paths with GetFullPath and compares them ignoring case.
                string value = key == null ? null : key.GetValue(AddinId, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                if (value == null || !String.Equals(Path.GetFullPath(value), Path.GetFullPath(result.manifestPath), StringComparison.OrdinalIgnoreCase))
                    bothViews = false;
            }
            result.registered = bothViews;
            if (!bothViews) result.error = "not-registered";
        }
        catch
        {
            result.registered = false;
            result.error = "registration-unavailable";
        }
        return result;
    }

    /// <summary>
    /// Reads each view without creating keys, so a missing key counts as a missing value.
    /// </summary>
    private static List<RegistrySnapshot> Capture()
    {
        var records = new List<RegistrySnapshot>();
        foreach (RegistryView view in Views())
        using (RegistryKey bits = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view))
        using (RegistryKey key = bits.OpenSubKey(RegistryPath, writable: false))
        {
            object raw = key == null ? null : key.GetValue(AddinId, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            records.Add(new RegistrySnapshot
            {
                View = view,
                Exists = raw != null,
                Value = raw,
                Kind = raw == null ? RegistryValueKind.String : key.GetValueKind(AddinId)
            });
        }
        return records;
    }

    /// <summary>
    /// Each view is restored on its own, and errors are swallowed, so one failing view neither
    /// stops the rest nor replaces the exception Register rethrows.
    /// </summary>
    private static void Restore(List<RegistrySnapshot> records)
    {
        foreach (RegistrySnapshot record in records)
        {
            try
            {
                using (RegistryKey bits = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, record.View))
                using (RegistryKey key = bits.CreateSubKey(RegistryPath))
                {
                    // A value that existed is rewritten with its old kind; one that did not is
                    // deleted, and false keeps DeleteValue from throwing if it is already gone.
                    if (record.Exists) key.SetValue(AddinId, record.Value, record.Kind);
                    else key.DeleteValue(AddinId, false);
                }
            }
            catch { }
        }
    }

    private static bool SameBytes(byte[] left, byte[] right)
    {
        // A null on either side counts as different, so a missing old file always leads to a
        // write.
        if (left == null || right == null || left.Length != right.Length) return false;
        for (int index = 0; index < left.Length; index++) if (left[index] != right[index]) return false;
        return true;
    }

    private static void AtomicWrite(string path, byte[] bytes)
    {
        // The temp file sits beside the target, named like name.xml.<32 hex digits>.tmp, so the
        // swap stays within one folder.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, bytes);
            // File.Replace is used when the target exists, because File.Move fails on an existing
            // destination. The finally block removes the temp file if either step failed.
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Puts back the earlier bytes, or deletes the file if there were none. It runs only during
    /// rollback, so its errors are swallowed.
    /// </summary>
    private static void RestoreFile(string path, byte[] previous)
    {
        try
        {
            if (previous == null) { if (File.Exists(path)) File.Delete(path); }
            else AtomicWrite(path, previous);
        }
        catch { }
    }

    public static RegistrationResult Register(string manifestXml)
    {
        return Register(manifestXml, null);
    }

    /// <summary>
    /// Validation, the PowerPoint check and starter conversion all run before the snapshot and any
    /// write, so a bad manifest or starter fails with nothing changed.
    /// </summary>
    public static RegistrationResult Register(string manifestXml, byte[] starterPresentation)
    {
        RegistrationPlan plan = CreatePlan(manifestXml, LocalRoot());
        if (!Available()) throw new InvalidOperationException("이 PC에 Windows 데스크톱 PowerPoint가 설치되어 있어야 추가 기능을 등록할 수 있습니다.");
        byte[] converted = starterPresentation == null ? null : BuildStarterPresentation(starterPresentation, manifestXml);
        List<RegistrySnapshot> snapshots = Capture();
        byte[] oldManifest = File.Exists(plan.manifestPath) ? File.ReadAllBytes(plan.manifestPath) : null;
        // The old starter is read only when a new one will be written, so rollback never touches a
        // starter this call left alone.
        byte[] oldStarter = converted != null && File.Exists(plan.starterPath) ? File.ReadAllBytes(plan.starterPath) : null;
        Directory.CreateDirectory(plan.directory);
        try
        {
            // Stored as UTF-8 without a byte order mark. The file is rewritten only when its bytes
            // differ, which keeps its write time for the restart check.
            byte[] newManifest = new UTF8Encoding(false).GetBytes(manifestXml);
            if (!SameBytes(oldManifest, newManifest)) AtomicWrite(plan.manifestPath, newManifest);
            if (converted != null && !SameBytes(oldStarter, converted)) AtomicWrite(plan.starterPath, converted);
            foreach (RegistryView view in Views())
            using (RegistryKey bits = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view))
            using (RegistryKey key = bits.CreateSubKey(RegistryPath))
            {
                // Each view gets the full manifest path as a plain string under the add-in id.
                key.SetValue(AddinId, plan.manifestPath, RegistryValueKind.String);
            }
            // Re-reading through GetStatus confirms the saved state, and a failed check takes the
            // same rollback path as an exception.
            RegistrationResult result = GetStatus();
            if (!result.registered) throw new InvalidOperationException("PowerPoint 추가 기능 등록 결과를 확인하지 못했습니다.");
            return result;
        }
        catch
        {
            // Registry values are restored first, then the manifest and starter bytes, and then
            // the original exception is rethrown.
            Restore(snapshots);
            RestoreFile(plan.manifestPath, oldManifest);
            if (converted != null) RestoreFile(plan.starterPath, oldStarter);
            throw;
        }
    }

    /// <summary>
    /// Removes the registry value in every view but leaves the files, so the returned status
    /// reports not-registered.
    /// </summary>
    public static RegistrationResult Unregister()
    {
        foreach (RegistryView view in Views())
        using (RegistryKey bits = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view))
        using (RegistryKey key = bits.OpenSubKey(RegistryPath, writable: true))
        {
            // A missing key is skipped and a missing value is ignored, so repeated calls do not
            // throw.
            if (key != null) key.DeleteValue(AddinId, false);
        }
        return GetStatus();
    }

    // ── 팩 변환 ──
    private static void SavePart(Dictionary<string, byte[]> parts, string name, string xml)
    {
        // Replaces any existing part of that name with UTF-8 bytes that have no byte order mark.
        parts[name] = new UTF8Encoding(false).GetBytes(xml);
    }

    /// <summary>
    /// Keeps one Override per part: an entry whose PartName matches exactly, case-sensitively, gets
    /// its ContentType updated, otherwise a new element is appended in the content-types namespace.
    /// </summary>
    private static void AddOverride(XmlDocument types, string part, string content)
    {
        XmlElement root = types.DocumentElement;
        foreach (XmlNode node in root.ChildNodes)
        {
            var element = node as XmlElement;
            if (element == null) continue;
            if (element.LocalName == "Override" && element.GetAttribute("PartName") == part)
            {
                element.SetAttribute("ContentType", content);
                return;
            }
        }
        XmlElement added = types.CreateElement("Override", ContentTypeNamespace);
        added.SetAttribute("PartName", part);
        added.SetAttribute("ContentType", content);
        root.AppendChild(added);
    }

    /// <summary>
    /// Reads every part into memory with checks, then adds a task-pane relationship and three
    /// webextension parts tied to the add-in id and the manifest version. It then updates the
    /// content types and writes a new zip; the input array is left as it was.
    /// </summary>
    public static byte[] BuildStarterPresentation(byte[] basePresentation, string manifestXml)
    {
        ManifestInfo manifest = ValidateManifest(manifestXml);
        // The input must be between 100 bytes and 32 MiB.
        if (basePresentation == null || basePresentation.Length < 100 || basePresentation.Length > 33554432)
            throw new InvalidDataException("추가 기능 시작 문서가 올바르지 않습니다.");
        var parts = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        long total = 0;
        using (var input = new MemoryStream(basePresentation))
        using (var archive = new ZipArchive(input, ZipArchiveMode.Read))
        {
            // More than 4096 entries is refused before any part is read.
            if (archive.Entries.Count > 4096) throw new InvalidDataException("시작 문서의 부분 수가 너무 많습니다.");
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string name = entry.FullName;
                string lower = name.ToLowerInvariant();
                // Sizes use each entry's declared uncompressed length: one part over 32 MiB or a
                // running total over 128 MiB fails, as do names containing .., a colon, or a
                // leading slash.
                total += entry.Length;
                if (total > 134217728L || entry.Length > 33554432L || name.Contains("..") ||
                    name.StartsWith("/") || name.Contains(":"))
                    throw new InvalidDataException("시작 문서의 파일 경로 또는 크기를 확인하세요.");
                // Names are matched in lower case, so macro projects, .bin parts, ActiveX,
                // embeddings and external-link parts are rejected in any casing.
                if (lower.EndsWith(".bin") || lower.Contains("vbaproject") || lower.Contains("activex") ||
                    lower.Contains("embeddings") || lower.Contains("externallinks"))
                    throw new InvalidDataException("매크로·임베디드 객체가 있는 시작 문서는 사용할 수 없습니다.");
                using (Stream raw = entry.Open())
                using (var copy = new MemoryStream())
                {
                    raw.CopyTo(copy);
                    // Duplicate names are refused, because the dictionary would otherwise keep
                    // only the last copy.
                    if (parts.ContainsKey(name)) throw new InvalidDataException("시작 문서에 중복 부분이 있습니다.");
                    byte[] bytes = copy.ToArray();
                    if (lower.EndsWith(".xml") || lower.EndsWith(".rels"))
                    {
                        // Each XML or relationship part is parsed with the restricted reader after
                        // a leading BOM is dropped, so a malformed part fails. Any Relationship
                        // with TargetMode External stops the conversion.
                        XmlDocument scan = ReadXml(Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'));
                        foreach (XmlElement relationship in scan.GetElementsByTagName("*"))
                            if (relationship.LocalName == "Relationship" &&
                                String.Equals(relationship.GetAttribute("TargetMode"), "External", StringComparison.OrdinalIgnoreCase))
                                throw new InvalidDataException("외부 파일 연결이 있는 시작 문서는 사용할 수 없습니다.");
                    }
                    parts[name] = bytes;
                }
            }
        }
        // Names are compared exactly, so these three parts must appear with this casing.
        if (!parts.ContainsKey("[Content_Types].xml") || !parts.ContainsKey("_rels/.rels") || !parts.ContainsKey("ppt/presentation.xml"))
            throw new InvalidDataException("PowerPoint 시작 문서가 아닙니다.");
        XmlDocument root = ReadXml(Encoding.UTF8.GetString(parts["_rels/.rels"]).TrimStart('\uFEFF'));
        // 다른 추가 기능 업무창을 대신 열지 않도록 지원되지 않은 기존 기능은 덮지 않는다.
        foreach (XmlNode old in root.DocumentElement.ChildNodes)
        {
            var element = old as XmlElement;
            if (element == null) continue;
            if (element.GetAttribute("Type") == "http://schemas.microsoft.com/office/2011/relationships/webextensiontaskpanes")
                throw new InvalidDataException("다른 추가 기능이 이미 포함된 시작 문서는 변경하지 않습니다.");
        }
        // This root relationship points at the taskpanes part created below and is appended after
        // the existing ones.
        XmlElement relation = root.CreateElement("Relationship", RelationshipNamespace);
        relation.SetAttribute("Id", "rIdProcessStudioTaskpanes");
        relation.SetAttribute("Type", "http://schemas.microsoft.com/office/2011/relationships/webextensiontaskpanes");
        relation.SetAttribute("Target", "/ppt/webextensions/taskpanes.xml");
        root.DocumentElement.AppendChild(relation);
        SavePart(parts, "_rels/.rels", root.OuterXml);
        string header = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>";
        // Docks one visible pane on the right at width 480, linked through rIdProcessStudio to the
        // webextension part named in the next relationship file.
        SavePart(parts, "ppt/webextensions/taskpanes.xml", header + "<wetp:taskpanes xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" xmlns:wetp=\"http://schemas.microsoft.com/office/webextensions/taskpanes/2010/11\"><wetp:taskpane dockstate=\"right\" visibility=\"1\" width=\"480\" row=\"1\"><wetp:webextensionref r:id=\"rIdProcessStudio\"/></wetp:taskpane></wetp:taskpanes>");
        SavePart(parts, "ppt/webextensions/_rels/taskpanes.xml.rels", header + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rIdProcessStudio\" Type=\"http://schemas.microsoft.com/office/2011/relationships/webextension\" Target=\"/ppt/webextensions/webextension.xml\"/></Relationships>");
        // References the add-in id, the validated manifest version and the developer registry
        // store. The AutoShow property opens the pane with the document.
        SavePart(parts, "ppt/webextensions/webextension.xml", header + "<we:webextension xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" xmlns:we=\"http://schemas.microsoft.com/office/webextensions/webextension/2010/11\" id=\"{" + AddinId + "}\"><we:reference id=\"" + AddinId + "\" version=\"" + manifest.version + "\" store=\"developer\" storeType=\"Registry\"/><we:alternateReferences/><we:properties><we:property name=\"Office.AutoShowTaskpaneWithDocument\" value=\"true\"/></we:properties><we:bindings/><we:snapshot/></we:webextension>");
        XmlDocument types = ReadXml(Encoding.UTF8.GetString(parts["[Content_Types].xml"]).TrimStart('\uFEFF'));
        AddOverride(types, "/ppt/webextensions/taskpanes.xml", "application/vnd.ms-office.webextensiontaskpanes+xml");
        AddOverride(types, "/ppt/webextensions/webextension.xml", "application/vnd.ms-office.webextension+xml");
        SavePart(parts, "[Content_Types].xml", types.OuterXml);
        using (var output = new MemoryStream())
        {
            // leaveOpen is true so disposing the archive writes its central directory while the
            // stream stays readable for ToArray.
            using (var archive = new ZipArchive(output, ZipArchiveMode.Create, true))
            {
                foreach (var item in parts)
                {
                    ZipArchiveEntry entry = archive.CreateEntry(item.Key, CompressionLevel.Optimal);
                    using (Stream stream = entry.Open()) stream.Write(item.Value, 0, item.Value.Length);
                }
            }
            return output.ToArray();
        }
    }
}
