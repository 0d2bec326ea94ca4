namespace Smart.CustomComponents
{
    /// <summary>
    /// 图片填充模式
    /// </summary>
    public enum 图片缩放模式
    {
        /// <summary>原尺寸</summary>
        Original,
        /// <summary>适应(保持比例)</summary>
        Fit,
        /// <summary>拉伸</summary>
        Stretch,
        /// <summary>平铺</summary>
        Tile,
    }

    /// <summary>
    /// 图片锚点位置
    /// </summary>
    public enum 图片锚点位置
    {
        /// <summary>
        /// The members use compass letters: N for top, S for bottom, E for right and W for left.
        /// Center is value 0 and is the default.
        /// </summary>
        Center,
        N,
        S,
        E,
        W
    }
}
