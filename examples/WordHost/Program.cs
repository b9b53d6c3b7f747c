/*
 * Registers console-printing callbacks for both mediator pipes and subscribes to two facade
 * events. It then runs a dispatcher loop on the main thread while a background thread reads
 * standard input. Each typed line is posted to the dispatcher, so every facade call runs on the
 * main thread. End of input posts one last item that disposes the facade and shuts the dispatcher
 * down, which lets Dispatcher.Run and Main return.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using Telbeno.Lmo.CommunicationModel;
using Telbeno.Lmo.Preferences;
using Telbeno.Lmo.Server;

// Plays Word: the ribbon and research browser print what they receive; a typed line "MethodName arg…" calls that facade method
static class Program
{
    static void Main()
    {
        foreach (string pipeName in new[] { "Ribbon", Mediator.ResearchBrowserPipeName })
        {
            Mediator.Current.RegisterServiceProvider(pipeName, (method, arg) => Console.WriteLine(pipeName + " <- " + method + " " + arg));
        }
        Facade facade = Facade.Current;
        facade.OnUserChanged += (sender, e) => Console.WriteLine("OnUserChanged");
        facade.OnNotifyRBComplete += () => Console.WriteLine("OnNotifyRBComplete");
        Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
        new Thread(() =>
        {
            for (string line; (line = Console.ReadLine()) != null;)
            {
                // The for-loop variable is one variable shared by every pass, so this copy gives
                // each posted lambda its own line.
                string typed = line;
                dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => Call(typed)));
            }
            dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { facade.Dispose(); dispatcher.InvokeShutdown(); }));
        }).Start();
        Dispatcher.Run();
    }

    static void Call(string line)
    {
        try
        {
            MethodInfo method = typeof(Facade).GetMethod(line.Split(' ')[0]);
            ParameterInfo[] parameters = method.GetParameters();
            // Splitting into parameter-count-plus-one pieces lets the last argument keep the rest
            // of the line, spaces included; for example "M a b c" against a two-parameter method
            // gives "a" and "b c".
            string[] words = line.Split(new[] { ' ' }, parameters.Length + 1).Skip(1).ToArray();
            // Missing words fall back to the parameter's default value; enums parse by name and
            // Jurisdiction is built from the word, while everything else goes through
            // Convert.ChangeType.
            Console.WriteLine("=> " + method.Invoke(Facade.Current, parameters.Select((p, i) => i >= words.Length ? p.DefaultValue
                : p.ParameterType.IsEnum ? Enum.Parse(p.ParameterType, words[i])
                : p.ParameterType == typeof(Jurisdiction) ? new Jurisdiction(words[i]) : Convert.ChangeType(words[i], p.ParameterType)).ToArray()));
        }
        catch (Exception exception)
        {
            // Invoke wraps the method's own exception, so GetBaseException prints the innermost
            // message; an unknown method name fails on the null MethodInfo and prints that message
            // instead.
            Console.WriteLine(exception.GetBaseException().Message);
        }
    }
}
