// Stand-in do Windows para rodar o instalador no Mono: o atalho do WScript.Shell, a pasta do
// Menu Iniciar, o navegador padrão e o Edge (stubs/navegador) e o cmd.exe (stubs/cmd.exe).
// Uso: mono Windows.exe [/sem-navegador] PROGRAMA.exe [argumentos...]
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using HarmonyLib;
using Microsoft.Win32;

/// <summary>
/// Uses Harmony to patch four framework methods, then sets up the desktop and Start Menu folders,
/// the PATH and a registry key, and runs the named program in this AppDomain.
/// </summary>
static class Windows
{
    const string EDGE = @"Software\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe";
    static string Aqui = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

    static int Main(string[] args)
    {
        Harmony h = new Harmony("popina.windows");
        h.Patch(typeof(Type).GetMethod("GetTypeFromProgID", new[] { typeof(string) }), new HarmonyMethod(typeof(Windows), "ProgID"));
        h.Patch(typeof(Marshal).GetMethod("FinalReleaseComObject"), new HarmonyMethod(typeof(Windows), "Liberar"));
        h.Patch(typeof(Environment).GetMethod("GetFolderPath", new[] { typeof(Environment.SpecialFolder), typeof(Environment.SpecialFolderOption) }),
            null, new HarmonyMethod(typeof(Windows), "Pasta"));
        h.Patch(typeof(Process).GetMethod("Start", new[] { typeof(string) }), new HarmonyMethod(typeof(Windows), "Abrir"));

        Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Programs));
        Environment.SetEnvironmentVariable("PATH", Aqui + ":" + Environment.GetEnvironmentVariable("PATH"));

        bool semNavegador = args.Length > 0 && args[0] == "/sem-navegador";
        if (semNavegador) Registry.CurrentUser.DeleteSubKeyTree(EDGE, false);
        else using (RegistryKey k = Registry.CurrentUser.CreateSubKey(EDGE)) k.SetValue("", Path.Combine(Aqui, "navegador"));

        args = args.Skip(semNavegador ? 1 : 0).ToArray();
        return AppDomain.CurrentDomain.ExecuteAssembly(args[0], args.Skip(1).ToArray());
    }

    static bool ProgID(string __0, ref Type __result)
    {
        if (__0 != "WScript.Shell") return true;
        __result = typeof(Shell);
        return false;
    }

    static bool Liberar(object __0, ref int __result)
    {
        // Returns 0 for these objects, where .NET throws ArgumentException for an object that is
        // not a COM object.
        if (!(__0 is Shell || __0 is Atalho)) return true;
        __result = 0;
        return false;
    }

    // No Windows: AppData\Roaming\Microsoft\Windows\Start Menu\Programs.
    static void Pasta(Environment.SpecialFolder __0, ref string __result)
    {
        if (__0 == Environment.SpecialFolder.Programs)
            __result = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs");
    }

    // Um endereço vai para o navegador padrão, como no Windows.
    static bool Abrir(string __0, ref Process __result)
    {
        if (!__0.StartsWith("http://") && !__0.StartsWith("https://")) return true;
        ProcessStartInfo x = new ProcessStartInfo(Path.Combine(Aqui, "navegador"), __0);
        x.UseShellExecute = false;
        __result = Process.Start(x);
        return false;
    }

    public class Shell
    {
        public Atalho CreateShortcut(string caminho)
        {
            return new Atalho { Caminho = caminho };
        }
    }

    public class Atalho
    {
        public string Caminho;
        public string TargetPath { get; set; }
        public string Arguments { get; set; }
        public string IconLocation { get; set; }
        public string Description { get; set; }

        public void Save()
        {
            // Writes a plain text file of key=value lines, unlike the real WScript.Shell shortcut,
            // which saves a binary .lnk file.
            File.WriteAllLines(Caminho, new[] { "TargetPath=" + TargetPath, "Arguments=" + Arguments,
                "IconLocation=" + IconLocation, "Description=" + Description });
        }
    }
}
