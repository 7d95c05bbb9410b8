// Unit tests of ScanReader: the scan area for each side, and the label and signature from tesseract TSV text.
using System.Drawing;
using Xunit;

public sealed class ScanReaderTests
{
    [Fact]
    public void ScanAreaIsMiddleHalfOfHeightOnTheChosenSide()
    {
        Rectangle client = new Rectangle(100, 40, 1920, 1080);
        Assert.Equal(new Rectangle(100, 310, 960, 540), ScanReader.ScanArea(client, "left"));
        Assert.Equal(new Rectangle(1060, 310, 960, 540), ScanReader.ScanArea(client, "right"));
        Assert.Equal(new Rectangle(580, 310, 960, 540), ScanReader.ScanArea(client, "center"));
    }

    [Fact]
    public void FindLabelTakesLineNearestCentre()
    {
        // Columns: level page block par line word left top width height conf text, of an image enlarged twice.
        string[] rows =
        {
            "level\tpage_num\tblock_num\tpar_num\tline_num\tword_num\tleft\ttop\twidth\theight\tconf\ttext",
            "5\t1\t2\t1\t1\t1\t180\t190\t30\t20\t96\tABC",
            "5\t1\t2\t1\t1\t2\t220\t190\t30\t20\t59.9\tDEFG",
            "4\t1\t1\t1\t1\t0\t10\t10\t200\t20\t-1\t",
            "5\t1\t1\t1\t1\t1\t10\t10\t200\t20\t95.5\tFARAWAYLABEL",
            "5\t1\t3\t1\t1\t1\t150\t200\t40\t20\t91\tqu-an",
            "5\t1\t3\t1\t1\t2\t200\t196\t60\t24\t90\t(Raw)",
            "5\t1\t3\t1\t1\t3\t270\t200\t20\t20\t88\t \r",
        };
        // The ABC line is nearest the centre but has 3 letters once DEFG (confidence 59.9) is dropped.
        MiningScanMatch match = ScanReader.FindLabel(string.Join("\n", rows), new Rectangle(1000, 500, 200, 200), 2);
        Assert.Equal(588665014, match.Signature);
        Assert.Equal(new Rectangle(1075, 598, 55, 12), match.Bounds);
        Assert.Equal(default(MiningScanMatch), ScanReader.FindLabel(string.Join("\n", rows, 0, 4), new Rectangle(0, 0, 200, 200), 2));
    }
}
