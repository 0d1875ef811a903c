using VelnoNex.Win;
using Xunit;
namespace Program.Tests;
// 结算播报把金额念成中文（CnText.Zh → Sound.NumberKeys），源文件链接进来。
public sealed class NumberTests
{
  [Fact]
  public void GroupZerosAreReadOnlyWhereDigitsAreSkipped()
  {
    Assert.Equal("十万一千", CnText.Zh(101000));          // 低一段满千：不补零
    Assert.Equal("一亿零一千", CnText.Zh(100001000));     // 中间整段是 0：要补零
    Assert.Equal("一万零三百", CnText.Zh(10300));
  }
}
