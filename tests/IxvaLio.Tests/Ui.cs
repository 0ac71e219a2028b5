/*
 * Test harness for all UI tests: one background STA thread runs a Windows Forms message loop, and
 * Run posts every test body to it so forms are created and awaited on that thread. A 50 ms timer
 * on the same thread calls Watch, which records each message box's text in Boxes and closes it
 * with Answer, or hands other newly seen modal forms to the next handler queued by Next. Call,
 * Field, Click and Menu use reflection to reach private members and event methods. Dialogs builds
 * handlers for prompts, list pickers and file dialogs. The assembly attribute turns off parallel
 * tests because all of them share this static state.
 */
global using TextBox = System.Windows.Forms.TextBox;
using System.Reflection;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxvaLio.Tests;

/// <summary>
/// 所有窗体都在同一个 UI 线程上运行。模态窗体出现时，计时器把它交给测试排好的下一个处理函数；
/// 消息框（Mono 的 MessageBoxForm）记下文字后按 Answer 关闭。
/// </summary>
static class Ui
{
    public const string Me = "13800000001", Li = "13800000002", Pwd = "abc12345";
    /// <summary>
    /// Set once in the static constructor to the UI thread's WindowsFormsSynchronizationContext.
    /// </summary>
    static readonly SynchronizationContext Context;
    static readonly Queue<Func<Form, Task>> Handlers = new();
    /// <summary>
    /// A modal stays open over many ticks; Seen keeps it from being recorded or handed to a handler
    /// twice.
    /// </summary>
    static readonly HashSet<Form> Seen = new();
    public static readonly List<string> Boxes = new();
    public static DialogResult Answer = DialogResult.Yes;

    /// <summary>
    /// Blocks on ready until the UI thread has installed its context, so Context is set before any
    /// member can use it.
    /// </summary>
    static Ui()
    {
        SynchronizationContext? ctx = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            // Created on the UI thread, so Tick and therefore Watch run there.
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (_, _) => Watch();
            timer.Start();
            ctx = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(ctx);
            ready.Set();
            // Runs the loop with no main form; IsBackground keeps the thread from holding the
            // process open.
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        Context = ctx!;
    }

    static void Watch()
    {
        foreach (var f in Application.OpenForms.Cast<Form>().ToList())
        {
            if (!f.Visible || !f.Modal || Seen.Contains(f)) continue;
            // Message boxes are recognised by a private msgbox_text field; other forms yield null
            // and fall through to the handler branch.
            if (f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(f) is string text)
            {
                Seen.Add(f);
                Boxes.Add(text);
                // Setting DialogResult ends the modal loop of the box.
                f.DialogResult = Answer;
            }
            else if (Handlers.Count > 0)
            {
                // A modal with no queued handler is not marked, so a handler queued later can
                // still take it.
                Seen.Add(f);
                // Posted, so that a modal opened by the handler does not run inside this Tick.
                var handler = Handlers.Dequeue();
                Context.Post(_ => handler(f), null);
            }
        }
    }

    /// <summary>在 UI 线程上运行一个测试体，等它结束（最多 60 秒）。</summary>
    public static void Run(Func<Task> body)
    {
        Task? task = null;
        var done = new ManualResetEventSlim();
        // Per-test state is reset on the UI thread right before the body starts.
        Context.Post(_ =>
        {
            Boxes.Clear(); Handlers.Clear(); Answer = DialogResult.Yes;
            task = body();
            // ContinueWith signals whether the body succeeds or fails.
            task.ContinueWith(_ => done.Set());
        }, null);
        // The timeout message lists the recorded boxes and open forms to show where the test got
        // stuck.
        if (!done.Wait(TimeSpan.FromSeconds(60))) throw new TimeoutException("UI 测试超时；消息框：" + string.Join(" / ", Boxes) + "；窗体：" + string.Join(" / ", Application.OpenForms.Cast<Form>().Select(f => f.GetType().Name + ":" + f.Text)));
        // Rethrows the body's own exception on the test thread.
        task!.GetAwaiter().GetResult();
    }

    /// <summary>下一个出现的模态窗体交给 handler。</summary>
    public static void Next(Func<Form, Task> handler) => Handlers.Enqueue(handler);

    public static async Task Until(Func<bool> condition, string what = "条件")
    {
        // Polls every 50 ms for up to 15 s; awaiting Delay returns to the message loop so forms
        // keep working while waiting.
        for (var end = DateTime.Now.AddSeconds(15); !condition(); await Task.Delay(50))
            if (DateTime.Now > end) throw new TimeoutException("等待超时：" + what);
    }

    public static async Task<string> Box(string part)
    {
        await Until(() => Boxes.Any(b => b.Contains(part)), "消息框 " + part);
        // Boxes is cleared only when Run starts, so a matching box from earlier in the same test
        // also counts.
        return Boxes.First(b => b.Contains(part));
    }

    public static object? Call(object target, string method, params object?[] args)
    {
        // A Type target means a static method, invoked with a null instance.
        var t = target as Type ?? target.GetType();
        // Takes the first method with that name and argument count; overloads with the same count
        // are not told apart.
        var m = t.GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
            .First(x => x.Name == method && x.GetParameters().Length == args.Length);
        // Unwraps TargetInvocationException so assertions see the method's real exception type.
        try { return m.Invoke(target is Type ? null : target, args); }
        catch (TargetInvocationException e) { throw e.InnerException!; }
    }

    /// <summary>
    /// Only for methods returning Task; any other return value fails the cast.
    /// </summary>
    public static Task CallAsync(object target, string method, params object?[] args) => (Task)Call(target, method, args)!;

    public static T Field<T>(object target, string name)
    {
        // Walks up the base types because GetField does not return private fields declared on a
        // base class.
        for (var t = target.GetType(); t != null; t = t.BaseType)
            if (t.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance) is { } f) return (T)f.GetValue(target)!;
        throw new MissingFieldException(name);
    }

    /// <summary>
    /// Depth-first over the whole control tree, each parent before its children.
    /// </summary>
    public static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    public static T Find<T>(Control root, string text) where T : Control => All(root).OfType<T>().First(c => c.Text == text);

    /// <summary>像用户一样点击：触发控件的 Click 事件。</summary>
    public static void Click(Control c) => Call(c, "OnClick", EventArgs.Empty);
    /// <summary>
    /// Clicks the first control in the tree whose Text matches exactly.
    /// </summary>
    public static void Click(Control root, string text) => Click(Find<Control>(root, text));
    public static void DoubleClick(Control c) => Call(c, "OnDoubleClick", EventArgs.Empty);

    /// <summary>
    /// Clicks the context-menu item with that exact text through PerformClick.
    /// </summary>
    public static void Menu(Control c, string item) => c.ContextMenuStrip!.Items.Cast<ToolStripItem>().First(i => i.Text == item).PerformClick();

    /// <summary>像 LoginForm 那样登录。</summary>
    public static async Task SignIn(string phone = Me)
    {
        // Logs in through App.Api and hands the result to App.AfterLogin, without showing a form.
        var (token, user) = await App.Api.LoginAsync(phone, Pwd);
        App.AfterLogin(token, user);
    }

    /// <summary>另一端的客户端（第二个账号）。</summary>
    public static async Task<Api> Other(string phone = Li)
    {
        // A separate client with its own token, independent of App.Api and its session.
        var api = new Api();
        api.Token = (await api.LoginAsync(phone, Pwd)).token;
        return api;
    }

    public static async Task<T> Shown<T>(T form) where T : Form
    {
        // The 300 ms delay gives the form's loading code time to start before the caller inspects
        // it.
        form.Show();
        await Task.Delay(300);
        return form;
    }

    public static List<JsonElement> Items(JsonElement e, string name) =>
        e.TryGetProperty(name, out var a) ? a.EnumerateArray().ToList() : new List<JsonElement>();
}

/// <summary>
/// Factories for modal handlers; each result is passed to Ui.Next or applied directly to a form.
/// </summary>
static class Dialogs
{
    /// <summary>在 Mono 的文件对话框里输入完整路径并按“打开/保存”。</summary>
    public static Func<Form, Task> PickFile(string path) => async f =>
    {
        // Gives the file dialog time to build its controls before they are searched.
        await Task.Delay(200);
        // The file-name box is the editable ComboBox whose type is exactly ComboBox, excluding
        // subclasses.
        var name = Ui.All(f).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown && c.GetType() == typeof(ComboBox));
        name.Text = path;
        // Uses the dialog's AcceptButton, else the first button whose text contains Open or Save.
        var ok = f.AcceptButton as Button ?? Ui.All(f).OfType<Button>().First(b => b.Text.Contains("Open") || b.Text.Contains("Save"));
        Ui.Click(ok);
    };

    /// <summary>列表对话框：选中第一个符合的条目并双击。</summary>
    public static Func<Form, Task> DoubleClickItem(string part) => async f =>
    {
        var list = Ui.All(f).OfType<ListBox>().First();
        // Waits for the entry because the list may fill asynchronously after the dialog opens.
        await Ui.Until(() => list.Items.Cast<object>().Any(i => i.ToString()!.Contains(part)), "列表条目 " + part);
        // Selects the first entry containing the text, then double-clicks the list.
        list.SelectedIndex = list.Items.Cast<object>().Select(i => i.ToString()!).ToList().FindIndex(i => i.Contains(part));
        Ui.DoubleClick(list);
    };

    /// <summary>Prompt：依次填入各字段，再按确定。</summary>
    public static Func<Form, Task> Fill(params string[] values) => f =>
    {
        var boxes = Ui.All(f).OfType<TextBox>().ToList();
        // Values go to the text boxes in control-tree order; more values than boxes throws.
        for (int i = 0; i < values.Length; i++) boxes[i].Text = values[i];
        Ui.Click(f, "确定");
        return Task.CompletedTask;
    };
}
