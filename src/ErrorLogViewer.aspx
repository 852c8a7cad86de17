<%@ Page Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" Inherits="CyvoVia.ErrorLogViewer1" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <h1><asp:Label ID="LabelTitle" runat="server" /></h1>
    <asp:Panel ID="Panel_ServerShares" runat="server">
        <asp:UpdatePanel ID="UpdatePanel7" runat="server">
            <ContentTemplate>
                <asp:Button ID="ButtonRefreshErrorLog0" runat="server" Text="Refresh" OnClick="ButtonRefreshErrorLog_Click" />
                <asp:Button ID="ButtonErrorLogClear" runat="server" Text="Clear" OnClick="ButtonErrorLogClear_Click" />
                <asp:GridView ID="GridView4" runat="server" />
            </ContentTemplate>
        </asp:UpdatePanel>
    </asp:Panel>
</asp:Content>
