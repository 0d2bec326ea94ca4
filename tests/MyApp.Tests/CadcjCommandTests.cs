/*
 * Checks that CADCJ shows Form3 modeless, and that sending it again after a cancel reuses that
 * window.
 */
using MyApp;
using Xunit;

public class CadcjCommandTests
{
    [Fact]
    public void CadcjSentToTheCommandLineOpensOneModelessForm3()
    {
        CadSession.OpenDrawing("TEXT\t1A\t0\t10\t10\t3\tDQ-101");
        Form3 first = null;
        bool shownModeless = false;
        // The empty last step lets the second CADCJ run before the assertions.
        CadSession.Run(
            () => { first = CadSession.Form; shownModeless = first != null && first.Visible && !first.Modal; CadSession.Send("\u0003CADCJ "); },
            () => { });

        Assert.True(shownModeless);
        Assert.Same(first, CadSession.Form);
    }
}
