// Stand-in for Microsoft's Visual C++ redistributable (Game/Redist/vc_redist.x64.exe), which can't
// be had here. Run with any arguments, it records its own file version as the installed x64 runtime
// in the key that the launcher's InstalledVcRuntime reads, and exits 0. Mono keeps that key in
// files; MONO_REGISTRY_PATH moves them.
using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;

[assembly: AssemblyFileVersion("14.40.33810.0")]

static class VcRedist
{
    static int Main()
    {
        FileVersionInfo V = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
        using (RegistryKey Base = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (RegistryKey Key = Base.CreateSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64"))
        {
            Key.SetValue("Installed", 1);
            Key.SetValue("Major", V.FileMajorPart);
            Key.SetValue("Minor", V.FileMinorPart);
            Key.SetValue("Bld", V.FileBuildPart);
        }
        return 0;
    }
}
