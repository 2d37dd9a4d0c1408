using System.Windows.Forms;
using updater;
using Xunit;

namespace tests
{
    public class Form1Tests
    {
        [Fact]
        public void StartShowsCheckEnabledAndGetUpdateDisabled()
        {
            using (var form = new Form1())
            {
                form.Show();
                Assert.True(form.Controls["btnCheckForUpdate"].Enabled);
                Assert.False(form.Controls["btnGetUpdate"].Enabled);
                Assert.False(form.Controls["pbUpdate"].Visible);
            }
        }
    }
}
