<%@ Page Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" Inherits="CyvoVia.Config" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <h1><asp:Label ID="LabelTitle" runat="server" /></h1>
    <asp:Panel ID="Panel_ServerShares" runat="server">
        <h2>Named tags</h2>
        <asp:UpdatePanel ID="UpdatePanel5" runat="server">
            <ContentTemplate>
                <asp:Table ID="TableNewTAGs" runat="server">
                    <asp:TableRow>
                        <asp:TableCell>Tag <asp:TextBox ID="TBNew_tag" runat="server" /></asp:TableCell>
                        <asp:TableCell>Display name <asp:TextBox ID="TBNew_displayname" runat="server" /></asp:TableCell>
                        <asp:TableCell>Description <asp:TextBox ID="TBNew_description" runat="server" /></asp:TableCell>
                        <asp:TableCell>AD group <asp:TextBox ID="TBNew_ADGroup" runat="server" /></asp:TableCell>
                        <asp:TableCell><asp:Button ID="ButtonNewTag" runat="server" Text="Add named tag" OnClick="ButtonAddNewTag_Click" /></asp:TableCell>
                    </asp:TableRow>
                </asp:Table>
            </ContentTemplate>
        </asp:UpdatePanel>
        <asp:UpdatePanel ID="UpdatePanel4" runat="server">
            <ContentTemplate>
                <asp:GridView ID="GridView2" runat="server" AutoGenerateColumns="false" OnRowEditing="GridView2_RowEditing" OnRowCancelingEdit="GridView2_RowCancelingEdit" OnRowUpdating="GridView2_RowUpdating" OnRowDeleting="GridView2_RowDeleting">
                    <Columns>
                        <asp:CommandField ShowEditButton="true" ShowDeleteButton="true" />
                        <asp:BoundField DataField="Id" HeaderText="Id" ReadOnly="true" />
                        <asp:BoundField DataField="Tag" HeaderText="Tag" />
                        <asp:BoundField DataField="FriendlyName" HeaderText="Display name" />
                        <asp:BoundField DataField="Description" HeaderText="Description" />
                        <asp:BoundField DataField="ADGroupName" HeaderText="AD group" />
                    </Columns>
                </asp:GridView>
            </ContentTemplate>
        </asp:UpdatePanel>
        <h2>Settings</h2>
        <asp:UpdatePanel ID="UpdatePanel6" runat="server">
            <ContentTemplate>
                <asp:GridView ID="GridView3" runat="server" AutoGenerateColumns="false" OnRowEditing="GridView3_RowEditing" OnRowCancelingEdit="GridView3_RowCancelingEdit" OnRowUpdating="GridView3_RowUpdating">
                    <Columns>
                        <asp:CommandField ShowEditButton="true" />
                        <asp:BoundField DataField="Id" HeaderText="Id" ReadOnly="true" />
                        <asp:BoundField DataField="Parameter" HeaderText="Parameter" ReadOnly="true" />
                        <asp:BoundField DataField="SubParameter" HeaderText="Sub parameter" ReadOnly="true" />
                        <asp:BoundField DataField="Value" HeaderText="Value" />
                        <asp:BoundField DataField="Description" HeaderText="Description" ReadOnly="true" />
                    </Columns>
                </asp:GridView>
            </ContentTemplate>
        </asp:UpdatePanel>
        <h2>Logo</h2>
        <asp:UpdatePanel ID="UpdatePanel7" runat="server">
            <Triggers>
                <asp:PostBackTrigger ControlID="ButtonUploadLogo" />
            </Triggers>
            <ContentTemplate>
                <asp:FileUpload ID="FileUploadLogo" runat="server" />
                <asp:Button ID="ButtonUploadLogo" runat="server" Text="Upload logo" OnClick="ButtonUploadLogo_Click" />
                <asp:Button ID="ButtonDeleteLogo" runat="server" Text="Delete logo" OnClick="ButtonDeleteLogo_Click" />
                <asp:Label ID="LogoStatusLabel" runat="server" />
            </ContentTemplate>
        </asp:UpdatePanel>
        <h2>Shares</h2>
        <asp:UpdatePanel ID="UpdatePanel8" runat="server">
            <ContentTemplate>
                <asp:UpdatePanel ID="UpdatePanel2" runat="server">
                    <ContentTemplate>
                        <asp:Table ID="Table2" runat="server">
                            <asp:TableRow>
                                <asp:TableCell>Server <asp:TextBox ID="TBNew_server0" runat="server" /></asp:TableCell>
                                <asp:TableCell>Share <asp:TextBox ID="TBNew_share0" runat="server" /></asp:TableCell>
                                <asp:TableCell>Client path <asp:TextBox ID="TBNew_clientpath0" runat="server" /></asp:TableCell>
                                <asp:TableCell>Tags <asp:TextBox ID="TBNew_tags0" runat="server" /></asp:TableCell>
                                <asp:TableCell><asp:Button ID="ButtonAddNewShare1" runat="server" Text="Add share" OnClick="ButtonAddNewShare_Click" /></asp:TableCell>
                            </asp:TableRow>
                        </asp:Table>
                    </ContentTemplate>
                </asp:UpdatePanel>
                <asp:UpdatePanel ID="UpdatePanel1" runat="server">
                    <ContentTemplate>
                        <asp:GridView ID="GridView1" runat="server" AutoGenerateColumns="false" OnRowEditing="GridView1_RowEditing" OnRowCancelingEdit="GridView1_RowCancelingEdit" OnRowUpdating="GridView1_RowUpdating" OnRowDeleting="GridView1_RowDeleting" OnSorting="GridView1_Sorting">
                            <Columns>
                                <asp:CommandField ShowEditButton="true" ShowDeleteButton="true" />
                                <asp:BoundField DataField="Id" HeaderText="Id" ReadOnly="true" />
                                <asp:BoundField DataField="ServerName" HeaderText="Server" />
                                <asp:BoundField DataField="ShareName" HeaderText="Share" />
                                <asp:BoundField DataField="ClientPath" HeaderText="Client path" />
                                <asp:BoundField DataField="Tags" HeaderText="Tags" />
                            </Columns>
                        </asp:GridView>
                    </ContentTemplate>
                </asp:UpdatePanel>
            </ContentTemplate>
        </asp:UpdatePanel>
        <h2>Validation</h2>
        <asp:UpdatePanel ID="UpdatePanel3" runat="server">
            <ContentTemplate>
                <asp:Button ID="ButtonValidate" runat="server" Text="Validate" OnClick="ButtonValidate_Click" />
                <asp:Label ID="LabelValidation" runat="server" />
            </ContentTemplate>
        </asp:UpdatePanel>
    </asp:Panel>
</asp:Content>
