// Example CAD host on the CAD API stand-in: loads an add-in, runs its commands typed as arguments, then from standard input.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
#if ZWCAD
using ZwSoft.ZwCAD.Runtime;
using CadApplication = ZwSoft.ZwCAD.ApplicationServices.Core.Application;
#else
using Autodesk.AutoCAD.Runtime;
using CadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;
#endif

/// <summary>
/// Usage: CadHost &lt;add-in.dll&gt; [command line ...]. A command line is a command and its prompt answers, split by
/// spaces: the add-in's commands, or the host's own "open &lt;file&gt;", "new", "save [file]" and "close". When a line's
/// answers run out, the next prompt reads standard input. Idle is raised after each command and while waiting for input.
/// </summary>
public static class CadHost
{
    private static readonly Dictionary<string, MethodInfo> Commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<Type, object> Instances = new Dictionary<Type, object>();
    private static readonly Queue<string> Answers = new Queue<string>();
    private static Func<string> standardInput = () => null;

    public static int Main(string[] args)
    {
        if (args.Length == 0) { Console.Error.WriteLine("usage: CadHost <add-in.dll> [command line ...]"); return 1; }
        Load(args[0]);
        foreach (var line in args.Skip(1)) Run(line);
        var lines = new BlockingCollection<string>();
        new Thread(() => { string l; while ((l = Console.In.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
        standardInput = () => { try { return lines.Take(); } catch (InvalidOperationException) { return null; } };
        while (!lines.IsCompleted)
        {
            if (lines.TryTake(out var line, 100)) Run(line);
            else CadApplication.RaiseIdle();
        }
        Unload();
        return 0;
    }

    /// <summary>Loads the add-in, initializes its extension applications and registers its [CommandMethod] methods.</summary>
    public static void Load(string path)
    {
        var assembly = Assembly.LoadFrom(Path.GetFullPath(path));
        CadApplication.ReadInput = () => Answers.Count > 0 ? Echo(Answers.Dequeue()) : standardInput();
        foreach (var type in assembly.GetTypes().Where(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract))
        {
            var application = (IExtensionApplication)Activator.CreateInstance(type);
            Instances[type] = application;
            application.Initialize();
        }
        foreach (var method in assembly.GetTypes().SelectMany(t => t.GetMethods()))
            foreach (var attribute in method.GetCustomAttributes<CommandMethodAttribute>())
                Commands[attribute.GlobalName] = method;
    }

    public static void Unload()
    {
        foreach (var application in Instances.Values.OfType<IExtensionApplication>()) application.Terminate();
    }

    /// <summary>Runs one typed command line, then raises Idle once.</summary>
    public static void Run(string line)
    {
        var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        Console.WriteLine("\n命令: " + line);
        Answers.Clear();
        foreach (var word in words.Skip(1)) Answers.Enqueue(word);
        var documents = CadApplication.DocumentManager;
        var document = documents.MdiActiveDocument;
        try
        {
            switch (words[0].ToLowerInvariant())
            {
                case "open": documents.Open(words[1]); break;
                case "new": documents.Add(""); break;
                case "save": document.Database.SaveAs(words.Length > 1 ? words[1] : document.Name, default); break;
                case "close": document?.CloseAndDiscard(); break;
                default:
                    if (!Commands.TryGetValue(words[0], out var method)) { Console.WriteLine("未知命令：" + words[0]); break; }
                    if (document != null) document.CommandInProgress = method.GetCustomAttribute<CommandMethodAttribute>().GlobalName;
                    try { method.Invoke(method.IsStatic ? null : Instance(method.DeclaringType), null); }
                    finally { if (document != null) document.CommandInProgress = ""; }
                    break;
            }
        }
        catch (System.Exception error)
        {
            Console.WriteLine("\n错误: " + ((error as TargetInvocationException)?.InnerException ?? error).Message);
        }
        Console.WriteLine();
        CadApplication.RaiseIdle();
    }

    private static object Instance(Type type)
    {
        if (!Instances.TryGetValue(type, out var instance)) Instances[type] = instance = Activator.CreateInstance(type);
        return instance;
    }

    private static string Echo(string answer) { Console.WriteLine(answer); return answer; }
}
