/*
 * Exercises the runtime library's shared pieces from outside: the JSON helpers' round trip, field
 * readers and rejection of bad text, the Com queue's result, exception and timeout handling, and
 * Startup.Attach with no WPF dispatcher. The Com test relies on the queue running jobs one after
 * another.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using RenteLor;
using Xunit;

namespace QuickApp.Tests
{
    public class RuntimeTests
    {
        [Fact]
        public void JsonRoundTripsNestedObject()
        {
            // Values cover quotes, a backslash, a newline, a CJK character, a raw control
            // character, every value kind and a nested empty list.
            var src = new Dictionary<string, object> {
                { "s", "a\"b\\c\n中\u0001" }, { "n", 1.5 }, { "i", 7 }, { "t", true }, { "z", null },
                { "o", new Dictionary<string, object> { { "l", new List<object> { 1.0, "x", false, new List<object>() } } } } };
            string text = J.Str(src);
            // Whitespace padding must be accepted, and serialising again must give identical text,
            // so key order and number formatting have to survive.
            var back = J.Obj(J.Parse(" " + text + "\n"));
            Assert.Equal(text, J.Str(back));
            Assert.Equal("a\"b\\c\n中\u0001", J.S(back, "s", null));
            Assert.Equal(7, J.I(back, "i", 0));
            Assert.True(J.B(back, "t", false));
            Assert.Null(J.Get(back, "z"));
            Assert.Equal("x", J.Arr(J.Get(J.Obj(J.Get(back, "o")), "l"))[1]);
            Assert.Equal("d", J.S(back, "o", "d"));      // object under a string reader: default
            Assert.Equal(3.0, J.N(J.Obj(J.Parse("{\"q\":\"3\"}")), "q", 0));
            Assert.Equal("\u00e9", J.S(J.Obj(J.Parse("{\"e\":\"\\u00e9\"}")), "e", ""));
        }

        [Theory]
        [InlineData("")]
        [InlineData("{\"a\":1} x")]
        [InlineData("{\"a\":1")]
        [InlineData("{a:1}")]
        [InlineData("[1,,2]")]
        [InlineData("{\"a\":tru}")]
        [InlineData("\"open")]
        [InlineData(null)]
        public void JsonMalformedGivesNull(string text)
        {
            // Each case must give null rather than throw: trailing text, unclosed object or
            // string, unquoted key, empty array slot, misspelt literal, empty text and null.
            Assert.Null(J.Parse(text));
        }

        [Fact]
        public void ComRunReturnsResultRethrowsAndTimesOut()
        {
            Assert.Equal(42, Com.Run(() => 6 * 7, 5000));
            var e = Assert.Throws<InvalidOperationException>(() => Com.Run<int>(() => { throw new InvalidOperationException("boom"); }, 5000));
            Assert.Equal("boom", e.Message);

            var gate = new ManualResetEventSlim(false);
            var sw = Stopwatch.StartNew();
            // The job blocks up to 10 s while the 300 ms limit runs out; the stopwatch proves the
            // caller was released long before the job ended.
            var t = Assert.Throws<Exception>(() => Com.Run(() => { gate.Wait(10000); return 1; }, 300));
            Assert.Contains("超时", t.Message);
            Assert.True(sw.ElapsedMilliseconds < 5000);
            // The timed-out job keeps its place: the next one runs after it, on the same queue.
            gate.Set();
            Assert.Equal("next", Com.Run(() => "next", 5000));
        }

        [Fact]
        public void StartupAttachStartsWithoutWpf()
        {
            Environment.SetEnvironmentVariable("MCP_BRIDGE_PORT", "0");   // free port
            var app = new object();
            Startup.Attach(app);
            Assert.Same(app, (object)Cdr.App);
            Assert.True(Bridge.Port > 0);
            // No dispatcher on this thread: COM work stays on Com's own queue and still completes.
            Assert.Null(Com.UiInvoker);
            Assert.Equal(1, Com.Run(() => 1, 5000));
        }
    }
}
