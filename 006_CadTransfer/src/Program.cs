/*
 * Installs the ZWCAD plugin DLL from the folder given as the first argument, or from the
 * executable's own folder, and prints the result. The process exits with 0 when the plugin is
 * installed or current, 2 when the update is deferred, and 1 on any exception.
 */
using System;
using System.IO;

internal static class Program
{
    private static int Main(string[] args)
    {
        try
        {
            var source = Path.GetFullPath(args.Length > 0 ? args[0] : AppDomain.CurrentDomain.BaseDirectory);
            var status = RenmeTor.CadTransfer.CadZwCadInstaller.EnsureInstalled(source);
            Console.WriteLine(status == RenmeTor.CadTransfer.CadInstallStatus.UpdateDeferred
                ? "中望 CAD 正在使用旧版插件，请关闭中望 CAD 后重新安装。"
                : "中望 CAD 2026 插件已安装。请重启中望 CAD，然后执行 rsSendToRhino 或 rsCadReceivePending。");
            return status == RenmeTor.CadTransfer.CadInstallStatus.UpdateDeferred ? 2 : 0;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("安装失败：" + exception.Message);
            return 1;
        }
        finally
        {
            // Only argument-less runs wait for Enter before exiting, whether the install succeeded
            // or failed.
            if (args.Length == 0)
            {
                Console.WriteLine("按 Enter 关闭。");
                Console.ReadLine();
            }
        }
    }
}
