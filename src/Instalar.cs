/*
 * A single executable installs itself per user, opens a web app in Edge or Chrome app mode, and
 * uninstalls itself, chosen by command-line flags. Main picks Desinstalar, Abrir or Instalar, and
 * both Abrir and Instalar call Navegador to find the browser. Instalar copies the running
 * executable and its embedded icon into Pasta, creates two shortcuts through Atalho, and writes an
 * uninstall registry key. That key's UninstallString runs the copied executable with /desinstalar.
 * Main sets Silencioso before any other method runs.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

/// <summary>
/// Instalador do Popina.
/// Não baixa nada: o aplicativo vem embutido aqui dentro.
///
/// Instala por usuario (C:\Users\<voce>\AppData\Local\ZalvaNo\Popina) e usa o Edge ou o Chrome que
/// já existem no PC em modo de aplicativo, sem barra de navegação. Se não houver
/// nenhum dos dois, o Popina abre no navegador normal, que continua funcionando.
/// </summary>
static class Instalador
{
    const string NOME = "Popina";
    const string ID = "popina";
    const string URL = "https://zalvano-store.example/app/popina/";
    const string EDITOR = "ZalvaNo Express";
    /// <summary>
    /// Aviso and the uninstall confirmation skip their dialogs when this is true, but the error
    /// message in Main and the no-browser notice in Instalar call MessageBox.Show directly, so they
    /// still appear.
    /// </summary>
    static bool Silencioso = false;

    // Por usuario: grava so em C:\Users\<voce>, sem Administrador (UAC).
    static string Pasta
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvaNo", NOME); }
    }
    static string ChaveDesinstalar
    {
        // Both Instalar and Desinstalar use this path under Registry.CurrentUser, so the entry
        // belongs to the current user and no elevation is needed.
        get { return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZalvaNo-" + ID; }
    }

    static void Aviso(string t, MessageBoxIcon i)
    {
        if (!Silencioso) MessageBox.Show(t, NOME, MessageBoxButtons.OK, i);
    }

    [STAThread]
    static int Main(string[] args)
    {
        Application.EnableVisualStyles();
        // /silencioso and /desinstalar are matched anywhere in args, but /abrir only as the first
        // argument. For example, "/silencioso /abrir" falls through to Instalar.
        Silencioso = Array.IndexOf(args, "/silencioso") >= 0;
        try
        {
            if (Array.IndexOf(args, "/desinstalar") >= 0) return Desinstalar();
            if (args.Length > 0 && args[0] == "/abrir") { Abrir(); return 0; }
            return Instalar();
        }
        catch (Exception e)
        {
            // Any exception from the chosen action ends here, and the process exits with code 1.
            MessageBox.Show("Não foi possível concluir: " + e.Message, NOME, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    // Edge primeiro: já vem no Windows.
    // Lê o App Paths do Windows antes dos caminhos fixos.
    static string Navegador()
    {
        string[] exes = { "msedge.exe", "chrome.exe" };
        foreach (string exe in exes)
        {
            // For each executable, the current-user hive is checked before the machine hive, so
            // Edge found in either hive wins over Chrome. App Paths values may be quoted, so the
            // quotes are trimmed both for File.Exists and in the returned path.
            RegistryKey[] raizes = { Registry.CurrentUser, Registry.LocalMachine };
            foreach (RegistryKey raiz in raizes)
            using (RegistryKey k = raiz.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\" + exe))
            {
                string c = k == null ? null : k.GetValue("") as string;
                if (!string.IsNullOrEmpty(c) && File.Exists(c.Trim('"'))) return c.Trim('"');
            }
        }
        // This is the fallback when App Paths gives nothing, again with Edge before Chrome. An
        // undefined variable stays unexpanded, so File.Exists fails for that entry.
        string[] f =
        {
            Environment.ExpandEnvironmentVariables(@"%ProgramFiles(x86)%\Microsoft\Edge\Application\msedge.exe"),
            Environment.ExpandEnvironmentVariables(@"%ProgramFiles%\Microsoft\Edge\Application\msedge.exe"),
            Environment.ExpandEnvironmentVariables(@"%ProgramFiles%\Google\Chrome\Application\chrome.exe"),
            Environment.ExpandEnvironmentVariables(@"%LocalAppData%\Google\Chrome\Application\chrome.exe"),
        };
        // Callers treat null as "no supported browser" and open URL in the default handler
        // instead.
        foreach (string exe in f) if (File.Exists(exe)) return exe;
        return null;
    }

    // --app tira a barra de endereço e faz a janela parecer programa instalado.
    // --start-maximized : abre o aplicativo maximizado.
    static string Argumentos
    {
        // URL is appended without quotes, which only works because it contains no spaces.
        get { return "--app=" + URL + " --start-maximized"; }
    }

    static void Abrir()
    {
        string navegador = Navegador();
        if (navegador == null) { Process.Start(URL); return; }
        ProcessStartInfo comando = new ProcessStartInfo(navegador, Argumentos);
        // The browser executable is started directly, so the --app arguments reach it unchanged.
        comando.UseShellExecute = false;
        Process.Start(comando);
    }

    static int Instalar()
    {
        string navegador = Navegador();
        if (navegador == null)
        {
            MessageBox.Show("Para usar o Popina no computador é preciso o Microsoft Edge ou o Google Chrome. "
                + "Vamos abrir o Popina no seu navegador.", NOME, MessageBoxButtons.OK, MessageBoxIcon.Information);
            Process.Start(URL); return 0;
        }

        Directory.CreateDirectory(Pasta);
        string dest = Path.Combine(Pasta, NOME + ".exe");
        string ico = Path.Combine(Pasta, NOME + ".ico");

        // Copia este arquivo, que já traz o aplicativo embutido.
        string eu = Assembly.GetExecutingAssembly().Location;
        // When the installed copy runs Instalar again, source and destination are the same file.
        // Copying a running file onto itself would fail, so paths are normalized, compared
        // case-insensitively, and the copy is skipped.
        if (!string.Equals(Path.GetFullPath(eu), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
            File.Copy(eu, dest, true);

        // The resource name must match exactly. If it is absent, s is null, CopyTo throws, and
        // Main reports the error.
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("icone.ico"))
        using (FileStream f = File.Create(ico)) s.CopyTo(f);

        string atalhoMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), NOME + ".lnk");
        string atalhoMesa = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), NOME + ".lnk");
        // Both shortcuts point at the browser path found during this install, not at the copied
        // executable, so later launches bypass Abrir and Navegador.
        Atalho(atalhoMenu, navegador, Argumentos, ico);
        Atalho(atalhoMesa, navegador, Argumentos, ico);

        // CreateSubKey also opens an existing key, so reinstalling overwrites the same values.
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(ChaveDesinstalar))
        {
            k.SetValue("DisplayName", NOME);
            k.SetValue("Publisher", EDITOR);
            k.SetValue("DisplayIcon", ico);
            k.SetValue("DisplayVersion", "1.0.0");
            k.SetValue("URLInfoAbout", "https://zalvano-store.example/");
            k.SetValue("InstallLocation", Pasta);
            // The path is quoted so a profile folder containing spaces still resolves.
            k.SetValue("UninstallString", "\"" + dest + "\" /desinstalar");
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }

        Aviso("Pronto! O Popina foi instalado.\n\nO atalho está na Área de Trabalho e no Menu Iniciar. Vamos abrir agora.", MessageBoxIcon.Information);
        // In silent mode the app is installed but not launched.
        if (!Silencioso) { ProcessStartInfo comando = new ProcessStartInfo(navegador, Argumentos); comando.UseShellExecute = false; Process.Start(comando); }
        return 0;
    }

    static int Desinstalar()
    {
        if (!Silencioso)
        {
            DialogResult r = MessageBox.Show("Remover o Popina deste computador?\n\n"
                + "A sua conta e os dados salvos na nuvem continuam guardados.",
                NOME, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r != DialogResult.Yes) return 0;
        }

        string atalhoMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), NOME + ".lnk");
        string atalhoMesa = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), NOME + ".lnk");
        foreach (string a in new[] { atalhoMenu, atalhoMesa }) if (File.Exists(a)) File.Delete(a);

        // Passing false means an absent key raises no exception.
        Registry.CurrentUser.DeleteSubKeyTree(ChaveDesinstalar, false);

        string ico = Path.Combine(Pasta, NOME + ".ico");
        if (File.Exists(ico)) File.Delete(ico);

        // Não dá para apagar a pasta onde este próprio programa está rodando.
        ProcessStartInfo comando = new ProcessStartInfo("cmd.exe", "/c timeout /t 2 >nul & rmdir /s /q \"" + Pasta + "\"");
        // The running executable lives inside Pasta, so cmd waits about two seconds for this
        // process to exit before rmdir deletes the folder. Start is therefore the last step before
        // return. In interactive mode, Aviso blocks first, so the delay begins only after the user
        // closes it.
        comando.CreateNoWindow = true; comando.UseShellExecute = false;
        Aviso("O Popina foi removido.", MessageBoxIcon.Information);
        Process.Start(comando);
        return 0;
    }

    static void Atalho(string caminho, string alvo, string args, string icone)
    {
        // WScript.Shell is created from its ProgID and driven by late-bound InvokeMember calls, so
        // no interop assembly is needed.
        Type t = Type.GetTypeFromProgID("WScript.Shell");
        object shell = Activator.CreateInstance(t);
        try
        {
            object s = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { caminho });
            Type st = s.GetType();
            st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, s, new object[] { alvo });
            st.InvokeMember("Arguments", BindingFlags.SetProperty, null, s, new object[] { args });
            // ",0" selects the first icon inside the .ico file.
            st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, s, new object[] { icone + ",0" });
            st.InvokeMember("Description", BindingFlags.SetProperty, null, s, new object[] { NOME + " · " + EDITOR });
            st.InvokeMember("Save", BindingFlags.InvokeMethod, null, s, null);
            // The shortcut object is released only when Save succeeds, while the shell object is
            // always released in the finally block.
            Marshal.FinalReleaseComObject(s);
        }
        finally { Marshal.FinalReleaseComObject(shell); }
    }
}
