using System;
using RailwaySharp.ErrorHandling;
using Xunit;

namespace zplconverter.Tests
{
    public class ResultTests
    {
        [Fact]
        public void Try_turns_an_exception_into_Bad_and_ToString_tells_Ok_from_Bad()
        {
            Result<int, Exception> bad = Result.Try<int>(() => { throw new InvalidOperationException("broken"); });
            Result<int, Exception> ok = Result.Try(() => 42);

            Assert.Equal(ResultType.Bad, bad.Tag);
            Assert.IsType<InvalidOperationException>(Assert.Single(((Bad<int, Exception>)bad).Messages));
            Assert.Equal("OK: 42 - ", ok.ToString());
            Assert.Equal("Error: a" + Environment.NewLine + "b", Result.FailWith<int, string>(new[] { "a", "b" }).ToString());
            Assert.Equal("OK: 1 - note", Result.Succeed(1, "note").ToString());
        }
    }
}
