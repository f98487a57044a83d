<%@ Application Language="C#" %>
<%@ Import Namespace="AntiFloodSettings" %>
<script runat="server">
    // Answers every request with what the anti-flood settings make of it. Counting requests
    // under the key and blocking them is the application's own part, left out here.
    protected void Application_BeginRequest(object sender, EventArgs e)
    {
        var settings = AntiFloodModuleSettings.Get(Server);
        Response.ContentType = "text/plain";
        Response.Write("enabled: " + settings.Enabled + "\n");
        if (settings.Enabled)
        {
            var url = Request.RawUrl;
            Response.Write("white IP: " + settings.IsWhiteIP(Request.UserHostAddress) + "\n");
            Response.Write("white URL: " + settings.IsWhiteUrl(url) + "\n");
            var rule = settings.IsBlackUrl(url, Context);
            if (rule == null)
            {
                Response.Write("rule: none\n");
            }
            else
            {
                var urlInfo = Request.HttpMethod == "POST" ? url + " POST" + rule.GetPostValues(Request.Form) : url;
                Response.Write("rule: " + rule.Lookup + "\n");
                Response.Write("throttle: " + rule.Throttle.Count + " in " + rule.Throttle.Time + "\n");
                Response.Write("key: " + rule.GetKey(urlInfo) + "\n");
            }
        }
        CompleteRequest();
    }
</script>
