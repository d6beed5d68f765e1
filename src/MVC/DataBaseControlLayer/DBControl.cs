/*
 * Gathers the message board's database access behind one static API that uses either SQL Server or
 * a Jet OLE DB source, picked by whether the configured connection string names the Jet provider.
 * Every public query method first calls DBOpen, which creates this thread's connection on first
 * use and opens it if closed. The IUD methods and TableCount close it again in finally, DBSelect
 * leaves the closing to the returned reader, and aDBSelect leaves it open. Caught exceptions are
 * kept in one shared field and signalled by null or -1 results. Parameters are bound in order as
 * @p0, @p1… from a params array.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Linq;
using System.Web;
using System.Configuration;
using LeaveMessageMVC.MVC.BusinessLogicLayer;
using LeaveMessageMVC.MVC.BusinessLogicLayer.ParameterInformation;

namespace LeaveMessageMVC.MVC.DataBaseControlLayer
{
    /// <summary>
    /// 这是一个数据库操作类
    /// </summary>
    public static class DBControl
    {
        //此项目的数据库连接字符串
        private static string ConnectionString = ConfigurationManager.AppSettings["DBCONNECTIONSTRING"];
        //数据库连接对象
        [ThreadStatic]
        private static SqlConnection LMDBConnection;
        //是否是Access数据库的连接对象
        private static bool AccessCnt = false;
        /// <summary>
        /// Only one of the two connection fields is used, chosen by AccessCnt; both are per thread,
        /// so concurrent requests each use their own connection object.
        /// </summary>
        [ThreadStatic]
        private static OleDbConnection DBConnection;
        //数据库异常
        private static Exception SomeExceptions = new Exception();
        //数据库异常属性
        public static Exception DBControlError
        {
            get
            {
                // This holds the last exception caught by any method here and is shared by all
                // threads; it starts as an empty Exception, so a non-null value alone does not
                // mean a failure happened.
                return SomeExceptions;
            }
        }
        //判断连接的数据库是Access数据库的属性
        public static bool AccessConnection
        {
            get
            {
                // Set by DBOpen and shared by all threads; it is false until DBOpen first sees the
                // Jet provider and is never set back to false.
                return AccessCnt;
            }
        }

        /// <summary>
        /// 这是一个开启与数据库的连接方法
        /// </summary>
        /// <returns>操作成功返回真；操作失败返回假</returns>
        public static bool DBOpen()
        {
            bool Result = true;

            string AccessProvider = "Microsoft.Jet.OLEDB.4.0";
            // string.Contains compares ordinally, so only this exact casing selects OLE DB; any
            // other string is opened as a SQL Server connection string.
            if (ConnectionString.Contains(AccessProvider))
            {
                AccessCnt = true;
                try
                {
                    // A connection is created once per thread and then reused; only a Closed one
                    // is reopened, so calling DBOpen again on an open connection changes nothing.
                    if (DBConnection == null)
                    {
                        DBConnection = new OleDbConnection(ConnectionString);
                    }
                    if (DBConnection.State.Equals(ConnectionState.Closed))
                    {
                        DBConnection.Open();
                    }
                }
                catch (Exception e)
                {
                    // The failure is reported only through the false result and DBControlError;
                    // nothing is thrown to the caller.
                    SomeExceptions = e;
                    Result = false;
                }
            }
            else
            {
                try
                {
                    if (LMDBConnection == null)
                    {
                        LMDBConnection = new SqlConnection(ConnectionString);
                    }
                    if (LMDBConnection.State.Equals(ConnectionState.Closed))
                    {
                        LMDBConnection.Open();
                    }
                }
                catch (Exception e)
                {
                    SomeExceptions = e;
                    Result = false;
                }
            }

            return Result;
        }

        /// <summary>
        /// 这是一个关闭数据库连接方法
        /// </summary>
        public static void DBClose()
        {
            // The shared AccessCnt flag decides which connection is closed, matching the provider
            // DBOpen chose; the null checks cover a thread that never opened one.
            if (!AccessCnt)
            {
                if (LMDBConnection != null)
                    LMDBConnection.Close();
            }
            else
            {
                if (DBConnection != null)
                    DBConnection.Close();
            }
        }

        /// <summary>
        /// 这是一个关于读取数据的方法
        /// </summary>
        /// <param name="ReadCode">SQL语句</param>
        /// <returns>返回读取对象</returns>
        public static SqlDataReader DBSelect(string ReadCode)
        {
            // Returns null on any failure, with the exception kept in DBControlError.
            SqlDataReader Selectedthing = null;
            try
            {
                DBOpen();
                SqlCommand Cmd = new SqlCommand(ReadCode, LMDBConnection);
                // CloseConnection ties this thread's connection's lifetime to the reader, so the
                // caller must close the reader to release it; the open reader also blocks other
                // commands on the same connection until then.
                Selectedthing = Cmd.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch (Exception e)
            {
                SomeExceptions = e;
                Selectedthing = null;
            }

            return Selectedthing;
        }

        /// <summary>
        /// 这是一个带参数读取数据的方法
        /// </summary>
        /// <param name="ReadCode">SQL语句，参数依次命名为@p0、@p1……</param>
        /// <param name="Values">参数值</param>
        /// <returns>返回读取对象</returns>
        public static SqlDataReader DBSelect(string ReadCode, params object[] Values)
        {
            SqlDataReader Selectedthing = null;
            try
            {
                DBOpen();
                SqlCommand Cmd = new SqlCommand(ReadCode, LMDBConnection);
                // A null Values array binds nothing, and null elements become DBNull so they reach
                // SQL as NULL; DBSelect("... WHERE ID = @p0;", id) adds one parameter, @p0 = id.
                if (Values != null)
                {
                    for (int i = 0; i < Values.Length; i++)
                        Cmd.Parameters.AddWithValue("@p" + i, Values[i] ?? DBNull.Value);
                }
                Selectedthing = Cmd.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch (Exception e)
            {
                SomeExceptions = e;
                Selectedthing = null;
            }

            return Selectedthing;
        }

        /// <summary>
        /// 这是一个关于Access数据库读取数据的方法
        /// </summary>
        public static DataSet aDBSelect(string ReadCode)
        {
            // DBOpen has already opened the thread's OLE DB connection, and Fill leaves an already
            // open connection open, so this method never closes it.
            OleDbDataAdapter mydA = new OleDbDataAdapter();

            try
            {
                DBOpen();
                mydA.SelectCommand = new OleDbCommand(ReadCode, DBConnection);
            }
            catch (Exception e)
            {
                SomeExceptions = e;
                mydA = null;
            }

            DataSet mydS = new DataSet();
            // The DataSet gets one table per result set, which is why LMManage reads Tables[0].
            mydA.Fill(mydS);

            return mydS;
        }

        /// <summary>
        /// 这是一个关于Access数据库带参数读取数据的方法
        /// </summary>
        /// <param name="ReadCode">SQL语句，参数依次命名为@p0、@p1……</param>
        /// <param name="Values">参数值</param>
        /// <returns>返回存储数据的对象</returns>
        public static DataSet aDBSelect(string ReadCode, params object[] Values)
        {
            OleDbDataAdapter mydA = new OleDbDataAdapter();

            try
            {
                DBOpen();
                mydA.SelectCommand = new OleDbCommand(ReadCode, DBConnection);
                if (Values != null)
                {
                    // OleDb binds parameters by position rather than by name, so adding @p0, @p1…
                    // in array order is what lines each value up with its placeholder in the text.
                    for (int i = 0; i < Values.Length; i++)
                        mydA.SelectCommand.Parameters.AddWithValue("@p" + i, Values[i] ?? DBNull.Value);
                }
            }
            catch (Exception e)
            {
                SomeExceptions = e;
                mydA = null;
            }

            DataSet mydS = new DataSet();
            mydA.Fill(mydS);

            return mydS;
        }

        /// <summary>
        /// 这是一个执行IUD(Insert,Update,Delete)SQL语句的方法
        /// </summary>
        /// <param name="IUDCode">IUD(Insert,Update,Delete)SQL语句</param>
        /// <returns>执行成功的行数，操作异常返回操作影响的行-负数</returns>
        public static int DBExcuteIUD(string IUDCode)
        {
            // -1 marks failure; a statement that runs but changes no rows gives 0.
            int ReturnItem = -1;
            try
            {
                DBOpen();
                // The command type follows the flag DBOpen has just set, so the SQL text must suit
                // whichever provider is configured.
                if (!AccessCnt)
                {
                    SqlCommand Cmd = new SqlCommand(IUDCode, LMDBConnection);
                    ReturnItem = Cmd.ExecuteNonQuery();
                }
                else
                {
                    OleDbCommand Cmd = new OleDbCommand(IUDCode, DBConnection);
                    ReturnItem = Cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                SomeExceptions = e;
                ReturnItem = -1;
            }
            finally
            {
                // Closing in finally leaves this thread's connection closed after every call,
                // whether it failed or not, so the next DBOpen reopens it.
                DBClose();
            }
            return ReturnItem;
        }

        /// <summary>
        /// 这是一个带参数执行IUD(Insert,Update,Delete)SQL语句的方法
        /// </summary>
        /// <param name="IUDCode">IUD(Insert,Update,Delete)SQL语句，参数依次命名为@p0、@p1……</param>
        /// <param name="Values">参数值</param>
        /// <returns>执行成功的行数，操作异常返回-1</returns>
        public static int DBExcuteIUD(string IUDCode, params object[] Values)
        {
            int ReturnItem = -1;
            try
            {
                DBOpen();
                if (!AccessCnt)
                {
                    SqlCommand Cmd = new SqlCommand(IUDCode, LMDBConnection);
                    if (Values != null)
                    {
                        for (int i = 0; i < Values.Length; i++)
                            Cmd.Parameters.AddWithValue("@p" + i, Values[i] ?? DBNull.Value);
                    }
                    // ExecuteNonQuery sums the rows affected by every insert, update and delete in
                    // a batch, which is why DeleteLeaveMessage compares the result with its ID
                    // count.
                    ReturnItem = Cmd.ExecuteNonQuery();
                }
                else
                {
                    OleDbCommand Cmd = new OleDbCommand(IUDCode, DBConnection);
                    if (Values != null)
                    {
                        for (int i = 0; i < Values.Length; i++)
                            Cmd.Parameters.AddWithValue("@p" + i, Values[i] ?? DBNull.Value);
                    }
                    ReturnItem = Cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                SomeExceptions = e;
                ReturnItem = -1;
            }
            finally
            {
                DBClose();
            }
            return ReturnItem;
        }

        /// <summary>
        /// 返回指定的表的记录数的方法
        /// </summary>
        /// <returns>返回表的记录数，异常执行返回-1</returns>
        public static int TableCount()
        {
            // Starting at 0 means a result with no rows yields 0, while a caught exception yields
            // -1.
            int ReturnItem = 0;
            // The table counted is whatever LMManage.Tables names when this runs.
            string Count = "SELECT COUNT(*) FROM " + LMManage.Tables;
            try
            {
                DBOpen();
                if (!AccessCnt)
                {
                    SqlCommand Cmd = new SqlCommand(Count, LMDBConnection);
                    // With CloseConnection, closing MyR also closes the connection, so the DBClose
                    // in finally then finds it already closed.
                    SqlDataReader MyR = Cmd.ExecuteReader(CommandBehavior.CloseConnection);
                    while (MyR.Read())
                    {
                        // COUNT(*) returns a single row, so the loop runs once and keeps that
                        // row's value.
                        ReturnItem = MyR.GetSqlInt32(0).Value;
                    }
                    MyR.Close();
                }
                else
                {
                    OleDbCommand Cmd = new OleDbCommand(Count, DBConnection);
                    OleDbDataReader MyR = Cmd.ExecuteReader(CommandBehavior.CloseConnection);
                    while (MyR.Read())
                    {
                        ReturnItem = MyR.GetInt32(0);
                    }
                    MyR.Close();
                }
            }
            catch (Exception e)
            {
                SomeExceptions = e;
                ReturnItem = -1;

            }
            finally
            {
                DBClose();
            }
            return ReturnItem;
        }

        /// <summary>
        /// 返回一个数据库异常事件方法
        /// </summary>
        /// <returns>返回字符串异常信息</returns>
        public static string DBExceptionEvent()
        {
            // Returns the text of the last recorded exception, including its stack trace; before
            // any failure this is the text of the initial empty Exception.
            return DBControlError.ToString();
        }
    }
}
