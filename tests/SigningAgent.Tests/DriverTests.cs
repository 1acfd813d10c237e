/*
 * Builds driver files and registry entries under a temporary folder and checks what auto-detection
 * finds, how the PE reader judges files, how the vendor catalog matches file names, and how
 * MainForm's driver picker accepts or refuses a driver. PeImage writes just enough of a PE image
 * for the reader: headers, one section and an export table of names. Each DriverTests instance
 * clears the local-machine registry files, points SystemRoot into its own folder so catalog paths
 * land there, and undoes both in Dispose. Window tests run inside Ui.Run and keep their forms in
 * _forms to be disposed on that thread.
 */
using System.Text;
using Microsoft.Win32;
using SigningAgent.Config;
using SigningAgent.Vendors;
using SigningAgent.Windows;
using Xunit;

namespace SigningAgent.Tests;

/// <summary>Small PE images, PE32 or PE32+, with one section that holds an export table.</summary>
internal static class PeImage
{
    /// <summary>
    /// Lays the image out in a fixed 0x400-byte array: headers in the first 0x200 bytes and the
    /// single section at file offset 0x200, mapped to RVA 0x1000, so any RVA 0x1000+x is file
    /// offset 0x200+x. The stream over the array cannot grow, so names that do not fit in the
    /// section's 0x200 bytes make a write throw.
    /// </summary>
    public static string Write(string path, bool is64Bit, params string[] exportNames)
    {
        const int sectionRva = 0x1000;
        const int sectionOffset = 0x200;
        var optionalHeaderSize = is64Bit ? 0xF0 : 0xE0;
        var image = new byte[sectionOffset + 0x200];
        using var writer = new BinaryWriter(new MemoryStream(image));

        // DOS header whose field at 0x3C holds 0x40, the offset of the signature and file header
        // written next.
        writer.Write((ushort)0x5A4D);
        writer.Seek(0x3C, SeekOrigin.Begin);
        writer.Write(0x40);
        writer.Seek(0x40, SeekOrigin.Begin);
        writer.Write(0x00004550);
        // The machine type here and, below, the optional header's size and magic follow is64Bit;
        // they are the fields that differ between PE32 and PE32+ in this image.
        writer.Write((ushort)(is64Bit ? 0x8664 : 0x014C));
        // One section, the .edata section written below.
        writer.Write((ushort)1);
        writer.Write(new byte[12]);
        writer.Write((ushort)optionalHeaderSize);
        writer.Write((ushort)0x2102);

        // The optional header starts after the 4-byte signature and the 20-byte file header, at
        // 0x58.
        var optionalHeader = 0x40 + 4 + 20;
        writer.Write((ushort)(is64Bit ? 0x20B : 0x10B));
        // Only the first data-directory entry, the export table, is filled: RVA 0x1000, size
        // 0x100. Its place in the optional header is 112 bytes in for PE32+ and 96 for PE32.
        writer.Seek(optionalHeader + (is64Bit ? 112 : 96), SeekOrigin.Begin);
        writer.Write(sectionRva);
        writer.Write(0x100);

        // The section header follows the optional header, whose size was written above; it maps
        // 0x200 bytes at file offset 0x200 to RVA 0x1000.
        writer.Seek(optionalHeader + optionalHeaderSize, SeekOrigin.Begin);
        writer.Write(".edata\0\0"u8.ToArray());
        writer.Write(0x200);
        writer.Write(sectionRva);
        writer.Write(0x200);
        writer.Write(sectionOffset);

        // Export directory: NumberOfNames at 24, AddressOfNames at 32; the names follow it.
        writer.Seek(sectionOffset + 24, SeekOrigin.Begin);
        // The directory is 40 bytes long and the name pointers start right after it; the slots for
        // function addresses and name ordinals stay zero, so the image lists names only.
        writer.Write(exportNames.Length);
        writer.Write(0);
        writer.Write(sectionRva + 40);
        writer.Write(0);
        // Each name pointer is the RVA where its string will land. Example for C_Finalize and
        // C_GetFunctionList: pointers at 0x1028 and 0x102C, the first name at 0x1030 and the
        // second at 0x1030 + 11 = 0x103B, 11 being "C_Finalize" plus its terminator.
        var nameRva = sectionRva + 40 + 4 * exportNames.Length;
        foreach (var name in exportNames)
        {
            writer.Write(nameRva);
            nameRva += name.Length + 1;
        }

        foreach (var name in exportNames)
        {
            writer.Write(Encoding.ASCII.GetBytes(name + "\0"));
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, image);
        return path;
    }

    /// <summary>
    /// A 64-bit image exporting C_GetFunctionList and C_Finalize, which the scanner and the picker
    /// accept as a PKCS#11 driver.
    /// </summary>
    public static string Pkcs11Driver(string path) => Write(path, true, "C_Finalize", "C_GetFunctionList");
}

/// <summary>Auto-detect's sources (the catalog, the registry stand-in, vendor folders) and the PE reader.</summary>
public sealed class DriverTests : IDisposable
{
    /// <summary>
    /// Where cryptographic providers live, each a subkey with an "Image Path" value; tests write it
    /// in either registry view.
    /// </summary>
    private const string ProvidersKey = @"SOFTWARE\Microsoft\Cryptography\Defaults\Provider";
    /// <summary>
    /// Installed programs, each a subkey with DisplayName and InstallLocation.
    /// </summary>
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// Per-instance temporary folder; every file a test makes lands here, and SystemRoot points
    /// into it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("drivers-").FullName;

    private readonly List<Form> _forms = [];

    public DriverTests()
    {
        SoftHsmToken.UseConf(SoftHsmToken.Shared.ConfPath);
        // Each test starts with no providers and no uninstall entries.
        ClearRegistry();
        // Catalog entries under %SystemRoot% then resolve into _folder; see CatalogFile.
        Environment.SetEnvironmentVariable("SystemRoot", Path.Combine(_folder, "root"));
    }

    public void Dispose()
    {
        // The forms were made on the Ui thread and are disposed there.
        Ui.Run(() => _forms.ForEach(f => f.Dispose()));
        ClearRegistry();
        Environment.SetEnvironmentVariable("SystemRoot", null);
    }

    private static void ClearRegistry()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WindowsRegistry");
        // Matches both HKEY_LOCAL_MACHINE.json and the 32-bit view's HKEY_LOCAL_MACHINE-32.json,
        // leaving HKEY_CURRENT_USER untouched.
        foreach (var file in Directory.Exists(folder) ? Directory.GetFiles(folder, "HKEY_LOCAL_MACHINE*") : [])
        {
            File.Delete(file);
        }
    }

    /// <summary>The catalog's paths are %SystemRoot%\System32\..., one file name on Linux.</summary>
    internal string CatalogFile(string fileName) => Path.Combine(_folder, @"root\System32\" + fileName);

    /// <summary>
    /// Each view is its own registry file, so a test can put a provider in one view only.
    /// </summary>
    internal static void AddCspProvider(RegistryView view, string name, string imagePath)
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
        using var provider = hklm.CreateSubKey(ProvidersKey + "\\" + name);
        provider.SetValue("Image Path", imagePath);
    }

    internal static void AddUninstallEntry(string name, string displayName, string installLocation)
    {
        // Registry.LocalMachine is the default view, so these entries sit in the 64-bit file.
        using var entry = Registry.LocalMachine.CreateSubKey(UninstallKey + "\\" + name);
        entry.SetValue("DisplayName", displayName);
        entry.SetValue("InstallLocation", installLocation);
    }

    /// <summary>
    /// CreateDirectory returns the folder when it already exists, so asking twice for the same name
    /// is harmless.
    /// </summary>
    internal string Folder(string name) => Directory.CreateDirectory(Path.Combine(_folder, name)).FullName;

    [Fact]
    public void Scan_FindsACandidateFromEachSource()
    {
        // The expected order is the catalog, the 64-bit CSP, the 32-bit CSP, then installed
        // software.
        var catalog = PeImage.Pkcs11Driver(CatalogFile("vnptca_p11_v8.dll"));
        var csp64 = PeImage.Pkcs11Driver(Path.Combine(Folder("csp"), "vendor_csp11.dll"));
        var csp32 = PeImage.Write(Path.Combine(Folder("csp32"), "vendor_csp11_x86.dll"), false, "C_GetFunctionList");
        AddCspProvider(RegistryView.Registry64, "Vendor Token CSP", csp64);
        // The quoted image path must come out unquoted, as the expected list holds the bare path.
        AddCspProvider(RegistryView.Registry32, "Vendor Token CSP x86", "\"" + csp32 + "\"");
        // ms.dll is a valid driver image, yet it is missing from the expected list, so a provider
        // with this name is skipped.
        AddCspProvider(RegistryView.Registry64, "Microsoft Base Smart Card Crypto Provider", PeImage.Pkcs11Driver(Path.Combine(Folder("ms"), "ms.dll")));
        var installFolder = Folder("FastCA");
        // The driver sits in a bin subfolder of InstallLocation and is found; the empty readme.dll
        // beside it is not.
        var installed = PeImage.Pkcs11Driver(Path.Combine(Folder(Path.Combine("FastCA", "bin")), "fastca_pkcs11.dll"));
        File.WriteAllText(Path.Combine(installFolder, "readme.dll"), "");
        AddUninstallEntry("{FASTCA}", "FastCA Token Manager", installFolder);
        // An unrelated entry with an empty folder adds nothing.
        AddUninstallEntry("{OTHER}", "Other Software", Folder("Other"));

        Assert.Equal([catalog, csp64, csp32, installed], Pkcs11RegistryScanner.FindCandidatePaths());
        // A CSP's driver is described by the provider's registry name.
        Assert.Equal("Vendor Token CSP", DriverDescriber.DescribeVendor(csp64));
    }

    [Fact]
    public void Scan_TakesThePkcs11SiblingOfAnUnderscoreSCsp_AndStopsAtTwenty()
    {
        var cspFolder = Folder("csp");
        // The provider points at a file that is no PE; the expected first candidate is
        // token_csp.dll, the same name without the _s.x64 part, in the same folder.
        File.WriteAllText(Path.Combine(cspFolder, "token_csp_s.x64.dll"), "not a PE");
        var sibling = PeImage.Pkcs11Driver(Path.Combine(cspFolder, "token_csp.dll"));
        AddCspProvider(RegistryView.Registry64, "Token CSP", Path.Combine(cspFolder, "token_csp_s.x64.dll"));
        var installFolder = Folder("Vendor");
        // 25 files in one install folder: with the sibling first, the list stops at 20, so only 19
        // of these get in.
        for (var i = 0; i < 25; i++)
        {
            File.WriteAllText(Path.Combine(installFolder, $"vendor_pkcs11_{i:00}.dll"), "");
        }

        AddUninstallEntry("{VNPT}", "VNPT-CA Plugin", installFolder);

        var candidates = Pkcs11RegistryScanner.FindCandidatePaths();

        Assert.Equal(20, candidates.Count);
        Assert.Equal(sibling, candidates[0]);
    }

    [Fact]
    public void PeReader_TellsBitnessAndFindsTheExactExport()
    {
        var pe32 = PeImage.Write(Path.Combine(_folder, "a32.dll"), false, "C_GetFunctionList");
        var pe64 = PeImage.Write(Path.Combine(_folder, "a64.dll"), true, "C_Initialize", "C_GetFunctionList");
        var longer = PeImage.Write(Path.Combine(_folder, "longer.dll"), true, "C_GetFunctionListEx");
        var elf = SoftHsmToken.ModulePath;

        // TryReadPe64Bit is a nullable bool: false for PE32, true for PE32+, null for a file that
        // is no PE, here the SoftHSM ELF library.
        Assert.False(PeBitnessReader.TryReadPe64Bit(pe32));
        Assert.True(PeBitnessReader.TryReadPe64Bit(pe64));
        Assert.Null(PeBitnessReader.TryReadPe64Bit(elf));
        Assert.True(PeBitnessReader.HasExport(pe32, "C_GetFunctionList"));
        Assert.True(PeBitnessReader.HasExport(pe64, "C_GetFunctionList"));
        // HasExport matches the whole name: C_GetFunctionListEx does not count as
        // C_GetFunctionList.
        Assert.False(PeBitnessReader.HasExport(longer, "C_GetFunctionList"));
        Assert.False(PeBitnessReader.HasExport(elf, "C_GetFunctionList"));
        // LooksLikeNativePe ignores exports: the image without the wanted export still passes.
        Assert.True(PeBitnessReader.LooksLikeNativePe(longer));
        Assert.False(PeBitnessReader.LooksLikeNativePe(elf));
    }

    [Fact]
    public void Catalog_FindsTheVendorByFileNameWithThePreferredOneFirst()
    {
        // Linux splits the catalog's Windows paths at '/' only, so "root\System32\x.dll" is their file name.
        var shared = Path.Combine(Folder("elsewhere"), Path.GetFileName(CatalogFile("ETPKCS11.DLL")));
        // ETPKCS11.DLL is known to more than one vendor: with no preference vnpt-ca comes first, a
        // preferred vendor that lists it wins, and a preferred one that does not falls back to
        // vnpt-ca.
        Assert.Equal("vnpt-ca", DriverDescriber.FindCatalogVendor(shared)?.VendorId);
        Assert.Equal("safenet-etoken", DriverDescriber.FindCatalogVendor(shared, "safenet-etoken")?.VendorId);
        Assert.Equal("vnpt-ca", DriverDescriber.FindCatalogVendor(shared, "fpt-ca")?.VendorId);
        // A file name no vendor lists gives null.
        Assert.Null(DriverDescriber.FindCatalogVendor(SoftHsmToken.ModulePath));
        // DescribeVendor gives the vendor's display name for a catalog file and the bare file name
        // otherwise.
        Assert.Equal("Viettel-CA", DriverDescriber.DescribeVendor(CatalogFile("viettel-ca_v6.dll")));
        Assert.Equal("libsofthsm2.so", DriverDescriber.DescribeVendor(SoftHsmToken.ModulePath));
    }

    /// <summary>
    /// Saves a config with an origin first, so the window loads a known setup from disk; the form
    /// is kept for Dispose.
    /// </summary>
    private MainForm OpenWindow()
    {
        new AgentOptions { AllowedOrigins = ["https://einvoice.example"] }.Save();
        var form = new MainForm(AgentOptions.Load(), false);
        _forms.Add(form);
        form.Show();
        return form;
    }

    [Fact]
    public void ChooseDriver_TakesACatalogVendorsFile_AndRefusesAFileThatIsNoPkcs11Pe()
    {
        Ui.Run(() =>
        {
            // Written under a file name of the vnpt-ca vendor's catalog, so choosing that vendor
            // in the picker finds it.
            var driver = PeImage.Pkcs11Driver(CatalogFile("vnptca_p11_v8.dll"));
            var form = OpenWindow();

            // The picker takes the chosen vendor's catalog file; the image cannot be loaded, so
            // the one message says the driver is there but no token is.
            var messages = Ui.Answering(() => Ui.Click(form, "Chọn driver..."), picker =>
            {
                Ui.All(picker).OfType<ComboBox>().Single().SelectedItem = VendorCatalog.FindById("vnpt-ca");
                Ui.Click(picker, "Dùng driver này");
            }, expectMessages: 1);

            Assert.StartsWith("Đã tìm thấy driver nhưng chưa phát hiện USB Token", Assert.Single(messages));
            // Both the path and the vendor id reach the config file, and the window shows the
            // vendor's display name.
            Assert.Equal([driver], AgentOptions.Load().ExtraModulePaths);
            Assert.Equal("vnpt-ca", AgentOptions.Load().SelectedVendorId);
            Assert.Contains(Ui.All(form), c => c.Text == "VNPT-CA");

            // Once a driver is set, the button reads Đổi driver... instead.
            messages = Ui.Answering(() => Ui.Click(form, "Đổi driver..."), picker =>
            {
                // A typed path to a file that is no Windows PKCS#11 image is refused and the saved
                // driver stays.
                Ui.All(picker).OfType<TextBox>().Single().Text = SoftHsmToken.ModulePath;
                Ui.Click(picker, "Dùng file");
            }, expectMessages: 1);

            Assert.StartsWith("File này không phải driver PKCS#11 của USB Token", Assert.Single(messages));
            Assert.Equal([driver], AgentOptions.Load().ExtraModulePaths);
        });
    }

    [Fact]
    public void AutoDetect_ProbesEachCandidateThroughAWorkerAndListsTheResults()
    {
        Ui.Run(() =>
        {
            // A PE image under an FPT-CA catalog name, which cannot be loaded, and a working
            // SoftHSM library in a vendor's install folder: one failed and one successful probe.
            PeImage.Pkcs11Driver(CatalogFile("fptca_v4.dll"));
            var installFolder = Folder("VNPT-CA");
            File.Copy(SoftHsmToken.ModulePath, Path.Combine(installFolder, "vnpt_pkcs11.dll"));
            AddUninstallEntry("{VNPT}", "VNPT-CA Token", installFolder);
            var form = OpenWindow();
            var rows = new List<string>();

            // The picker opens first and starts the search; the next dialog is the results list,
            // whose rows are read as text before choosing.
            var messages = Ui.Answering(() => Ui.Click(form, "Chọn driver..."), dialog =>
            {
                if (dialog is DriverPickerForm)
                {
                    Ui.Click(dialog, "Tìm tự động");
                    return;
                }

                rows.AddRange(Ui.All(dialog).OfType<ListView>().Single().Items.Cast<ListViewItem>()
                    .Select(i => string.Join(" | ", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))));
                Ui.Click(dialog, "Dùng driver này");
            }, expectMessages: 1);

            Assert.Equal(2, rows.Count);
            // Columns are result mark, vendor description, file name and probe result; the
            // installed library is no catalog file, so its description is the bare file name, as
            // DescribeVendor gives.
            Assert.StartsWith(@"✗ | FPT-CA (FPT.CA) | root\System32\fptca_v4.dll | Không load được driver", rows[0]);
            Assert.Equal("✓ | vnpt_pkcs11.dll | vnpt_pkcs11.dll | Đọc được USB Token: 2 chứng thư số", rows[1]);
            // The row with certificates comes preselected and goes on to the same check as a typed file,
            // which takes Windows drivers only.
            Assert.StartsWith("File này không phải driver PKCS#11 của USB Token:\n" + Path.Combine(installFolder, "vnpt_pkcs11.dll"), Assert.Single(messages));
        });
    }
}
