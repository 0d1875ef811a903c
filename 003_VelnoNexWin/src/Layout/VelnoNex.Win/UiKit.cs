namespace VelnoNex.Win;

public static partial class UiKit
{
    /// <summary>行定义：text + 这一行要做的动作 + 可选样式。</summary>
    public struct RowDef
    {
        public string Text;
        public string Act;       // 点这一行执行的动作（可空）
        public string Params;    // params JSON（可空）
        /// <summary>行里想显式定义的控件类型。</summary>
        public string Kind;
        public int Index, Count;
        public string Payload;
        public string View;      // 点这一行要进入的 view
        public string Route;     // view 内部路由
        public string CallAct, CallParams; // view 里要调用的动作
        public string Badge;     // 圆章文字
        public string BadgeName;  // 圆章顶部名称
        public string BadgeRest;  // 圆章底部其余文字
        public string BadgeBg;    // 圆章底色
        public string BadgeFg;    // 圆章文字色
        /// <summary>
        /// RowDef is a struct with no initializers, so a default one leaves this at 0 and every
        /// string field null.
        /// </summary>
        public double BadgeFontPct; // 文字大小占圆章直径比例
    }

    /// <summary>视频搜索结果的一行：标题 + 点开要播的网址 + 可选的动作。</summary>
    public struct URow
    {
        public string Text;        // 一行显示
        public string Act;         // 点它做什么
        public string Params;      // 动作参数 JSON
        public string Url;         // 要打开的网址
        /// <summary>
        /// Defaults to false, so a URow built without setting this is not marked to skip search.
        /// </summary>
        public bool NoSearch;      // 不经过搜索，直接播
    }
}
