/*
 * Turns a long into Chinese text in two ways. Num gives Arabic digits with a Chinese magnitude
 * suffix and one truncated decimal. Zh spells the number fully in Chinese characters: it splits
 * the value into four-digit groups, reads each group with Seg or SegLeading, and adds the group
 * unit from Big.
 */
using System.Collections.Generic;

namespace VelnoNex.Win;

/// <summary>把数字念成中文。</summary>
public static class CnText
{
    private static readonly string[] D = ["零", "一", "二", "三", "四", "五", "六", "七", "八", "九"];

    /// <summary>大数单位：一万以上按单位显示，有小数时保留一位。</summary>
    private static readonly (long Value, string Suffix)[] ARAB_UNITS =
    {
        (10_000_000_000_000_000L, "京"),
        (1_000_000_000_000L, "兆"),
        (100_000_000L, "亿"),
        (10_000L, "万"),
    };

    public static string Num(long n0)
    {
        bool neg = n0 < 0;
        long n = neg ? -n0 : n0;
        if (n < 10000L) return (neg ? "-" : "") + n;                    // 一万以内直接念数字
        foreach (var (v, suf) in ARAB_UNITS)
        {
            if (n >= v)
            {
                long big = n / v;
                // The decimal is truncated, not rounded: 123456 gives big 12 and rem 3456*10/10000
                // = 3, so the result is "12.3万".
                long rem = (n % v) * 10 / v;                             // 保留 1 位小数
                string core = rem == 0 ? big.ToString() : $"{big}.{rem}";
                return (neg ? "-" : "") + core + suf;
            }
        }
        return (neg ? "-" : "") + n;
    }

    public static string Zh(long n)
    {
        if (n < 0) return "负" + Zh(-n);
        if (n == 0) return "零";
        // Groups are read lowest first, so the stack's enumeration order puts the highest group
        // first in the joined result.
        var parts = new Stack<string>();
        long t = n; int bigC = 0;
        // bigC is the index of the highest group, for example 1 for 10300, and only that group is
        // read with SegLeading.
        while (t >= 10000) { t /= 10000; bigC++; }
        int idx = 0; long prevHigh = 0;                    // 上一轮处理过的（低一段）数值，整段是 0 也算：决定要不要补「零」
        while (n > 0)
        {
            long seg = n % 10000;
            if (seg > 0)
            {
                // 「…万零三百」「…亿零一千」：低位已念出数（parts 非空）、低一段不足千（整段是 0 也算）→ 补一个「零」。
                if (parts.Count > 0 && prevHigh < 1000)
                    parts.Push("零");
                string s = idx == bigC ? SegLeading((int)seg) : Seg((int)seg);
                // 最高一段用 SegLeading，其余段用 Seg
                parts.Push(idx == 0 ? s : s + Big(idx));
            }
            // This is set even for a zero group. For 10300, group 300 is pushed first; then group
            // 1 sees prevHigh 300 < 1000 and pushes 零, giving 一万零三百.
            prevHigh = seg;
            n /= 10000; idx++;
        }
        return string.Concat(parts);
    }

    /// <summary>最高一段的开口：10~19 念「十X」（十二万，而不是一十二万），其余同 Seg。</summary>
    private static string SegLeading(int n)
    {
        if (n >= 10 && n < 20) return "十" + (n % 10 == 0 ? "" : D[n % 10]);
        return Seg(n);
    }

    private static string Big(int idx) => idx switch
    {
        1 => "万", 2 => "亿", 3 => "兆", 4 => "京", 5 => "垓", 6 => "秭", 7 => "穰", 8 => "沟", 9 => "涧", 10 => "正", 11 => "载", _ => "",
    };

    // 1~9999 的四位内中文读法（1005 → 一千零五）。
    private static string Seg(int n)
    {
        // A 零 fills skipped places: 1005 has r = 5 < 100, giving 一千零五.
        if (n >= 1000) { string cn = D[n / 1000] + "千"; int r = n % 1000; return r == 0 ? cn : cn + (r < 100 ? "零" : "") + Seg(r); }
        if (n >= 100) { string bn = D[n / 100] + "百"; int r = n % 100; return r == 0 ? bn : bn + (r < 10 ? "零" : "") + Seg(r); }
        if (n >= 10) return D[n / 10] + "十" + (n % 10 == 0 ? "" : D[n % 10]);
        return D[n];
    }
}
