<%@ Application Inherits="CybeLio.WebApi.Acessibilidade.Global" Language="C#" %>
