<%@ Application Language="C#" Inherits="CyvoVia.Global" %>
