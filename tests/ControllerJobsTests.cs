using System.Text;
using Xunit;

namespace welveTo.Tests
{
    [Collection("server")]
    public class ControllerJobsTests
    {
        [Fact]
        public void Join_IsAnswered()
        {
            using (var c = new ControllerClient())
            {
                c.Join(1001);
                var reply = c.Expect(MSGCOMMAND_S2C.JOIN_REPLY);
                Assert.Equal(1u, reply.Arg(1));
                c.Expect(MSGCOMMAND_S2C.MOLD_SUMMARY_INFO_REQ);
            }
        }
    }
}
