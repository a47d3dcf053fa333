<%@ Application Inherits="GARRIRIO.WEBAPI.WebApiApplication" Language="C#" %>
