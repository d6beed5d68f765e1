<%@ Application Codebehind="Global.asax.cs" Inherits="LeaveMessageMVC.Global" Language="C#" %>
