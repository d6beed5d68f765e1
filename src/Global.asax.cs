/*
 * Stores the message table's row count in application state once, when the web application starts,
 * using DBControl.TableCount; a failed count is stored as -1.
 */
using System;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Web;
using System.Web.SessionState;
using LeaveMessageMVC.MVC.BusinessLogicLayer;
using LeaveMessageMVC.MVC.DataBaseControlLayer;

namespace LeaveMessageMVC
{
    public class Global : System.Web.HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            this.Application["TableCount"] = DBControl.TableCount();
        }

        protected void Application_End(object sender, EventArgs e)
        {
        }
    }
}
