using System.Linq;
using Xunit;

namespace Tests
{
    public class SmokeTests : IClassFixture<ControllerFixture>
    {
        private readonly ControllerFixture _f;

        public SmokeTests(ControllerFixture f)
        {
            _f = f;
        }

        [Fact]
        public void MotorsOn()
        {
            System.Diagnostics.Trace.Listeners.Add(new System.Diagnostics.TextWriterTraceListener("/tmp/trace.log")); System.Diagnostics.Trace.AutoFlush = true;
            Assert.True(_f.Paint.MotorsOn());
            Assert.Equal("110", _f.Robot.WebService.Commands.Last().Name);
        }

        [Fact]
        public void Programs()
        {
            var names = _f.Paint.ActiveMechanicalUnit.Programs.Select(p => p.Index + ":" + p.Name);
            Assert.Equal("1:Bumper,2:Hood,5:M5,7:HOME:/Programs/Door.mod", string.Join(",", names));
        }
    }
}
