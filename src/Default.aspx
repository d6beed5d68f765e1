<%@ Page Language="C#" ValidateRequest="false" %>
<%@ Import Namespace="System.Data.SqlClient" %>
<%@ Import Namespace="LeaveMessageMVC.MVC.BusinessLogicLayer" %>
<%@ Import Namespace="LeaveMessageMVC.MVC.BusinessLogicLayer.ParameterInformation" %>
<%@ Import Namespace="LeaveMessageMVC.MVC.BusinessLogicLayer.SomeFunctions" %>
<%@ Import Namespace="LeaveMessageMVC.MVC.DataBaseControlLayer" %>
<script runat="server">
    //发表留言
    protected void PostMessage(object sender, EventArgs e)
    {
        LeaveMessagePara Para = new LeaveMessagePara();
        Para.ID = AutoCreateID.NewID();
        Para.User = UserBox.Text;
        Para.QQMSN = QQMSNBox.Text;
        Para.Title = TitleBox.Text;
        Para.Contents = ContentsBox.Text;
        Para.SubmitTime = DateTime.Now;
        if (!LMManage.AddNewLeaveMessage(Para))
            ErrorLabel.Text = HttpUtility.HtmlEncode(DBControl.DBExceptionEvent());
    }
</script>
<html>
<head><title>留言本</title></head>
<body>
    <p>TableCount: <%= Application["TableCount"] %></p>
    <form runat="server">
        用户 <asp:TextBox ID="UserBox" runat="server" />
        QQ/MSN <asp:TextBox ID="QQMSNBox" runat="server" />
        标题 <asp:TextBox ID="TitleBox" runat="server" /><br />
        <asp:TextBox ID="ContentsBox" runat="server" TextMode="MultiLine" /><br />
        <asp:Button ID="PostButton" runat="server" Text="留言" OnClick="PostMessage" />
        <pre><asp:Label ID="ErrorLabel" runat="server" /></pre>
    </form>
    <% SqlDataReader LM = LMManage.GetLeaveMessage(10);
       if (LM != null)
       {
           while (LM.Read())
           { %>
    <h3><%: LM["Title"] %> - <%: LM["User"] %> (<%: LM["QQMSN"] %>) <%: LM["SubmitTime"] %></h3>
    <p><%= FormatString.FormatStr(LM["Contents"].ToString()) %></p>
    <%     }
           LM.Close();
       } %>
</body>
</html>
