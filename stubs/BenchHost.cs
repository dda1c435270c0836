// Stand-in for the engine's player and the bench's scene, which is built here in code. It calls the
// StoryTester's messages by name, reads typed lines (a button's field name clicks it, the input
// action's field name presses it, a context-menu item's name runs it, a number answers the open
// prompt), runs frames until one changes nothing, and prints the screen.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using BeastBreaker.Data;
using BeastBreaker.Save;
using Galnefen;
using TMPro;
using UnityEngine.AddressableAssets;
using UnityEngine.InputSystem;

public class BenchHost
{
    // The engine's main thread: continuations, and the errors of async void methods, queue here
    private class FrameContext : SynchronizationContext
    {
        public readonly Queue<KeyValuePair<SendOrPostCallback, object>> queue =
            new Queue<KeyValuePair<SendOrPostCallback, object>>();

        public override void Post(SendOrPostCallback callback, object state)
        {
            queue.Enqueue(new KeyValuePair<SendOrPostCallback, object>(callback, state));
        }
    }

    public readonly StoryTester tester = new StoryTester();
    private readonly FrameContext context = new FrameContext();

    public static void Main()
    {
        var host = new BenchHost();
        Console.WriteLine(host.Screen());
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            host.Send(line.Trim());
            Console.WriteLine(host.Screen());
        }
        host.Call("OnDisable");
    }

    public BenchHost()
    {
        SynchronizationContext.SetSynchronizationContext(context);

        // Build the scene
        foreach (FieldInfo field in typeof(StoryTester).GetFields())
        {
            if (new[] { typeof(ToggleButton), typeof(PrefabPool), typeof(TMP_Text), typeof(InputAction) }
                .Contains(field.FieldType))
            {
                field.SetValue(tester, Activator.CreateInstance(field.FieldType));
            }
        }
        tester.newGameSaveAsset = Addressables.LoadAssetsAsync<BBSaveAsset>("BBSaveAsset", null).Task.Result[0];
        tester.levelUpTable = Addressables.LoadAssetsAsync<LinearTable>("LinearTable", null).Task.Result[0];
        tester.firstQuest = Addressables.LoadAssetsAsync<QuestData>("QuestData", null).Task.Result[0];

        Call("Awake");
        Call("OnEnable");
        Call("Start");
        RunFrames();
    }

    public void Call(string message)
    {
        typeof(StoryTester).GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
            .Invoke(tester, null);
    }

    public void Send(string line)
    {
        int option;
        FieldInfo field = typeof(StoryTester).GetField(line);
        MethodInfo menuItem = typeof(StoryTester).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
            .FirstOrDefault(m => m.GetCustomAttribute<UnityEngine.ContextMenuAttribute>()?.menuItem == line);
        if (int.TryParse(line, out option) && BBToolbox.I.alertMenu.isOpen)
        {
            BBToolbox.I.alertMenu.Choose(option);
        }
        else if (field != null && field.GetValue(tester) is ToggleButton)
        {
            ((ToggleButton)field.GetValue(tester)).Click();
        }
        else if (field != null && field.GetValue(tester) is InputAction)
        {
            ((InputAction)field.GetValue(tester)).Press();
        }
        else if (menuItem != null)
        {
            menuItem.Invoke(tester, null);
        }
        else
        {
            Console.WriteLine(string.Format("Unknown line '{0}'.", line));
        }
        RunFrames();
    }

    // A frame runs Update, then releases the frame's waiters and runs what they queued
    public void RunFrames()
    {
        // Each frame's screen is the next frame's starting point, so it is built once a frame
        string after = Screen();
        string before;
        int ran;
        do
        {
            before = after;
            Call("Update");
            ran = UnityAsync.Await.ReleaseWaiters();
            while (context.queue.Count > 0)
            {
                KeyValuePair<SendOrPostCallback, object> work = context.queue.Dequeue();
                ran++;
                try
                {
                    work.Key(work.Value);
                }
                catch (Exception exception)
                {
                    UnityEngine.Debug.LogError(exception);
                }
            }
            after = Screen();
        } while (ran > 0 || after != before);
    }

    public string Screen()
    {
        var screen = new StringBuilder();
        foreach (FieldInfo field in typeof(StoryTester).GetFields().Where(f => f.FieldType == typeof(PrefabPool)))
        {
            screen.AppendLine(string.Format("== {0}", field.Name));
            foreach (TMP_Text text in ((PrefabPool)field.GetValue(tester)).spawned)
            {
                screen.AppendLine(text.text);
            }
        }
        screen.AppendLine(tester.renownText.text);

        // An open prompt, with its options numbered from 0
        AlertMenu alert = BBToolbox.I.alertMenu;
        if (alert.isOpen)
        {
            screen.AppendLine(string.Format("{0} {1}", alert.title, alert.message));
            for (int i = 0; i < alert.options.Length; i++)
            {
                screen.AppendLine(string.Format("  {0}: {1}", i, alert.options[i]));
            }
        }
        return screen.ToString();
    }
}
