<%@ Page Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" Inherits="CyvoVia.ActiveUsers" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <h1><asp:Label ID="LabelTitle" runat="server" /></h1>
    <asp:UpdatePanel ID="UpdatePanel1" runat="server">
        <ContentTemplate>
            <asp:Button ID="ButtonRefresh" runat="server" Text="Refresh" OnClick="ButtonRefresh_Click" />
            <asp:Button ID="ButtonClearAll" runat="server" Text="Clear all" OnClick="ButtonClearAll_Click" />
            <asp:GridView ID="GridView1" runat="server" OnRowCommand="GridView1_RowCommand">
                <Columns>
                    <asp:ButtonField CommandName="ClearSession" Text="Clear session" />
                </Columns>
            </asp:GridView>
        </ContentTemplate>
    </asp:UpdatePanel>
</asp:Content>
