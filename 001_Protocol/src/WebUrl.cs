namespace Protocol
{
    /// <summary>
    /// API 地址，需要手动修改下面的root来切换内测和正式环境
    /// </summary>
    public static class WebUrl
    {
        /// <summary>
        /// 官网
        /// </summary>
        public static string OfficialWebsite => APIUrl.webRoot;

        /// <summary>
        /// VIP页面
        /// </summary>
        public static string VipIndex => APIUrl.webRoot + "/vip/index";

        /// <summary>
        /// VIP登陆页面
        /// </summary>
        public static string VipLogin => APIUrl.webRoot + "/login/index?ReturnUrl=%2Fvip%2Findex";
    }
}
