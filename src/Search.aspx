<%@ Page Language="C#" AutoEventWireup="true" Inherits="CyvoVia.WebForm1" %>
<!DOCTYPE html>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
