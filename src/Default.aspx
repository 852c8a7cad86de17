<%@ Page Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" Inherits="CyvoVia._Default" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <h1><asp:Label ID="LabelTitle" runat="server" /></h1>
    <asp:GridView ID="GridView1" runat="server" AutoGenerateColumns="false">
        <Columns>
            <asp:BoundField DataField="Search Provider" HeaderText="Search Provider" />
            <asp:BoundField DataField="Description" HeaderText="Description" />
            <asp:BoundField DataField="Named Tag" HeaderText="Named Tag" />
            <asp:BoundField DataField="Tag" HeaderText="Tag" />
        </Columns>
    </asp:GridView>
</asp:Content>
