using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

// Shared by the tests: a temporary data folder, and a licence signed by the test's own key pair
// for the test's own device code and clock. The program's embedded keys are never matched.
internal sealed class TestData : IDisposable
{
    internal readonly string Directory = Path.Combine(Path.GetTempPath(), "outnet-test-" + Guid.NewGuid().ToString("N"));
    internal TestData() { System.IO.Directory.CreateDirectory(Directory); }
    public void Dispose() { try { System.IO.Directory.Delete(Directory, true); } catch (IOException) { } }
}

internal sealed class TestLicense
{
    internal const string Device = "0123ABCD-4567EF01-89ABCDEF-01234567";
    internal static readonly DateTimeOffset Now = new DateTimeOffset(2026, 12, 1, 9, 0, 0, TimeSpan.Zero);
    private readonly RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048);

    internal string PublicKey { get { return rsa.ToXmlString(false); } }

    // An unlicensed OutNetLicense that trusts this test key pair.
    internal OutNetLicense Create(string directory) { return new OutNetLicense(directory, Device, PublicKey, () => Now); }

    // A product key signed by this key pair: kind is "paid", "standard" or "trial".
    internal string Key(string kind = "paid", string device = Device, int days = 30)
    {
        long issued = Now.AddDays(-1).ToUnixTimeSeconds();
        long expires = kind == "trial" ? issued + 7 * 86400 : Now.AddDays(days).ToUnixTimeSeconds();
        byte[] payload = Encoding.ASCII.GetBytes("OutNet-L1|" + kind + "|" + device.Replace("-", "") + "|" + issued + "|" + expires + "|" + Guid.NewGuid().ToString("N"));
        return Convert.ToBase64String(payload) + "." + Convert.ToBase64String(rsa.SignData(payload, "SHA256"));
    }

    // A licence already activated with a Pro key.
    internal OutNetLicense Licensed(string directory)
    {
        OutNetLicense license = Create(directory);
        string message;
        if (!license.Activate(Key(), out message)) throw new InvalidOperationException(message);
        return license;
    }
}

internal static class TestQueue
{
    // The window shown past its licence check with the tests' own licence, its workspace open.
    internal static AccountsWindow Window(TestData data)
    {
        AccountsWindow window = new AccountsWindow(data.Directory, new TestLicense().Licensed(data.Directory));
        window.Show();
        Xunit.Assert.True(StartTests.Until(() => Private.Field<Control>(window, "shell").Visible));
        return window;
    }

    // Imports a one-contact LinkedIn export into the window's queue and loads it, as "Next pending" does.
    internal static void LoadContact(AccountsWindow window, TestData data, string csvRow)
    {
        ReviewView queue = Private.Field<ReviewView>(window, "reviewView");
        string csv = Path.Combine(data.Directory, "Connections.csv");
        File.WriteAllText(csv, "First Name,Last Name,URL,Email Address,Company,Position,Connected On\n" + csvRow + "\n");
        System.Threading.Tasks.Task<bool> import = (System.Threading.Tasks.Task<bool>)Private.Call(queue, "Import", csv, false);
        Xunit.Assert.True(StartTests.Until(() => import.IsCompleted, 10000) && import.Result);
        queue.OpenNext();
    }
}

// Private members of the window and its views are reached by name, as the program joins them.
internal static class Private
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    internal static T Field<T>(object target, string name) { return (T)target.GetType().GetField(name, Any).GetValue(target); }
    internal static object Call(object target, string name, params object[] args)
    {
        try { return target.GetType().GetMethod(name, Any, null, Array.ConvertAll(args, a => a.GetType()), null).Invoke(target, args); }
        catch (TargetInvocationException error) { throw error.InnerException; }
    }
    // Every control below root, depth first.
    internal static T[] All<T>(Control root) where T : Control
    {
        return root.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All<Control>(child))).OfType<T>().ToArray();
    }
}

// Answers every request with the test's own body, as the host would, and keeps the addresses asked.
internal sealed class TestReply : HttpMessageHandler
{
    internal string Body;
    internal readonly List<string> Asked = new List<string>();
    internal TestReply(string body) { Body = body; }
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        Asked.Add(request.RequestUri.ToString());
        return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(Body) });
    }
    // Runs the call with the type's static HttpClient field answered by this reply, then puts the client back.
    internal T Serve<T>(Type type, string field, Func<T> call)
    {
        FieldInfo client = type.GetField(field, BindingFlags.Static | BindingFlags.NonPublic);
        object saved = client.GetValue(null);
        client.SetValue(null, new HttpClient(this));
        try { return call(); }
        finally { client.SetValue(null, saved); }
    }
}
