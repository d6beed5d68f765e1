/*
 * Builds the SQL for adding, changing, deleting and reading messages in a single table, then hands
 * it to DBControl, which opens the connection for each call. Write methods turn DBControl's
 * affected-row count into a bool, so 0 and the -1 error value both mean failure. Reads come in two
 * forms: SqlDataReader results from DBSelect, which the caller must close, and DataTable results
 * from the methods prefixed with a, which use aDBSelect over the OLE DB connection. Message values
 * travel as @p0, @p1… parameters, while the table name and any top count are written into the SQL
 * text.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Linq;
using LeaveMessageMVC.MVC.BusinessLogicLayer.ParameterInformation;
using LeaveMessageMVC.MVC.DataBaseControlLayer;

namespace LeaveMessageMVC.MVC.BusinessLogicLayer
{
    /// <summary>
    /// 这是一个对留言相关操作的类
    /// </summary>
    public static class LMManage
    {
        //对留言相关操作的数据表名
        public static string Tables = "LM01";

        /// <summary>
        /// 这是一个增加新留言的方法
        /// </summary>
        /// <returns>留言增加成功返回真</returns>
        public static bool AddNewLeaveMessage(LeaveMessagePara nlm)
        {
            bool Result = true;
            // The statement names no columns, so the eight values fill the table's columns in
            // their defined order: ID, User, QQMSN, Title, Contents, WriteBack, SubmitTime,
            // Comment.
            string Comm = "INSERT INTO " + Tables + " VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7);";
            // SubmitTime is sent as the text from ToString(), so its format follows the current
            // culture rather than being bound as a DateTime.
            if (DBControl.DBExcuteIUD(Comm,
                                      nlm.ID,
                                      nlm.User,
                                      nlm.QQMSN,
                                      nlm.Title,
                                      nlm.Contents,
                                      nlm.WriteBack,
                                      nlm.SubmitTime.ToString(),
                                      nlm.Comment) <= 0)
            {
                Result = false;
            }

            return Result;
        }

        /// <summary>
        /// 这是一个修改留言的方法（除了再次主键）
        /// </summary>
        /// <param name="wb">指定修改的数据</param>
        /// <returns>如果修改成功则返回真</returns>
        public static bool UpdateLeaveMessageAll(LeaveMessagePara wb)
        {
            bool Result = true;
            // Only Title, Contents and WriteBack change, and ID picks the row; an ID that matches
            // no row affects 0 rows and gives false.
            string Comm = "UPDATE " + Tables + " SET Title = @p0, Contents = @p1, WriteBack = @p2  WHERE ID = @p3;";
            if (DBControl.DBExcuteIUD(Comm, wb.Title, wb.Contents, wb.WriteBack, wb.ID) <= 0)
                Result = false;
            return Result;
        }

        /// <summary>
        /// 这是一个修改留言的方法
        /// </summary>
        /// <param name="wb">指定修改的数据</param>
        /// <returns>如果修改成功则返回真</returns>
        public static bool UpdateLeaveMessage(LeaveMessagePara wb)
        {
            bool Result = true;
            // Only the reply text is written, for the row whose ID is wb.ID.
            string Comm = "UPDATE " + Tables + " SET WriteBack = @p0  WHERE ID = @p1;";
            if (DBControl.DBExcuteIUD(Comm, wb.WriteBack, wb.ID) <= 0)
                Result = false;
            return Result;
        }

        /// <summary>
        /// 这是一个删除留言的方法
        /// </summary>
        /// <param name="lmid">指定删除留言的ID字段</param>
        /// <returns>成功删除返回真</returns>
        public static bool DeleteLeaveMessage(params string[] lmid)
        {
            // With no IDs nothing is inserted and nothing can be deleted, so the count stays at or
            // below 0 and the result is false.
            bool Result = true;
            string Comm = "create table #tempTable([ID] varchar(18));   ";
            // Placeholder i matches element i of lmid, which DBExcuteIUD binds as "@p" + i; for
            // two IDs the text holds values(@p0) and values(@p1) before the delete and drop.
            for (int i = 0; i < lmid.Length; i++)
            {
                Comm = Comm + "insert into #tempTable values(@p" + i + ");   ";
            }
            Comm = Comm + "delete from " + Tables + " where [ID] in (select * from #tempTable);  drop table #tempTable;";
            // The returned count covers one insert per ID too, so only a count above the number of
            // IDs means a message was deleted.
            if (DBControl.DBExcuteIUD(Comm, lmid) <= lmid.Length)
                Result = false;
            return Result;
        }

        /// <summary>
        /// 这是一个查询留言的方法
        /// </summary>
        /// <param name="n">n是-1则返回所有数据，其他返回前n条数据</param>
        /// <returns>返回一个数据读取对象</returns>
        public static SqlDataReader GetLeaveMessage(int n)
        {
            SqlDataReader SelectedLM = null;
            String Comm = "";
            // Any n of 0 or less selects every row, not only -1; n = 5 gives "SELECT top 5 * FROM
            // LM01 ORDER BY SubmitTime DESC;".
            if (n > 0)
                Comm = "SELECT top " + n + " * FROM " + Tables + " ORDER BY SubmitTime DESC;";
            else
                Comm = "SELECT * FROM " + Tables + " ORDER BY SubmitTime DESC;";
            // The reader keeps this thread's connection open until the caller closes it, and null
            // comes back if the query failed.
            SelectedLM = DBControl.DBSelect(Comm);
            return SelectedLM;
        }

        /// <summary>
        /// 这是一个读取留言的方法
        /// </summary>
        /// <param name="n">n参数为读取留言的数据条数</param>
        /// <returns>返回一个存储数据的对象</returns>
        public static DataTable aGetLeaveMessage(int n)
        {
            DataTable LMTable = new DataTable();
            String Comm = "";
            if(n>0)
                Comm = "SELECT top " + n + " * FROM " + Tables + " ORDER BY SubmitTime DESC;";
            else
                Comm = "SELECT * FROM " + Tables + " ORDER BY SubmitTime DESC;";
            // Reads through DBControl's OLE DB connection and returns only the first result table.
            LMTable = DBControl.aDBSelect(Comm).Tables[0];
            return LMTable;
        }

        /// <summary>
        /// 这是一个读取指定ID字段留言的方法
        /// </summary>
        /// <param name="OwnerID">需要阅读的留言的ID字段</param>
        /// <returns>返回一个数据读取对象</returns>
        public static SqlDataReader GetLM(string OwnerID)
        {
            SqlDataReader SelectedLM = null;
            // The ID is bound as @p0 and compared as a value; an unknown ID gives a reader with no
            // rows.
            String Comm = "SELECT * FROM " + Tables + " WHERE ID = @p0;";
            SelectedLM = DBControl.DBSelect(Comm, OwnerID);
            return SelectedLM;
        }

        /// <summary>
        /// 这是一个读取指定ID字段留言的方法
        /// </summary>
        /// <param name="OwnerID">需要阅读的留言的ID字段</param>
        /// <returns>返回一个存储数据的对象</returns>
        public static DataTable aGetLM(string OwnerID)
        {
            DataTable SelectedLM = null;
            String Comm = "SELECT * FROM " + Tables + " WHERE ID = @p0;";
            // Same query as GetLM, but returned as a filled table; an unknown ID gives a table
            // with no rows.
            SelectedLM = DBControl.aDBSelect(Comm, OwnerID).Tables[0];
            return SelectedLM;
        }
    }
}
