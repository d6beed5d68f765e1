using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using LeaveMessageMVC.MVC.BusinessLogicLayer;
using LeaveMessageMVC.MVC.BusinessLogicLayer.ParameterInformation;
using LeaveMessageMVC.MVC.BusinessLogicLayer.SomeFunctions;
using LeaveMessageMVC.MVC.DataBaseControlLayer;
using LeaveMessageMVC.Stubs.SqlServer;
using Xunit;

//测试共用表LM01，所以测试不并行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LeaveMessageMVC.Tests
{
    /// <summary>
    /// 这是一个通过SQL Server替身测试留言本各项操作的类
    /// </summary>
    public class LeaveMessageTests
    {
        //在App.config的DBCONNECTIONSTRING所指的端口上启动替身，使用新的数据库文件
        static LeaveMessageTests()
        {
            // The GUID name means the file cannot exist yet, so Start runs LM01.sql, read relative
            // to the current directory, to create the table.
            SqlServerStandIn.Start(14330, Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db"), "LM01.sql");
        }

        //每个测试从空表开始
        public LeaveMessageTests()
        {
            DBControl.DBExcuteIUD("DELETE FROM LM01");
        }

        //调用Application_Start的Global
        private class StartedGlobal : Global
        {
            public object Start()
            {
                Application_Start(this, EventArgs.Empty);
                return Application["TableCount"];
            }
        }

        /// <summary>
        /// QQMSN, WriteBack and Comment are left unset; the edit test expects QQMSN to read back as
        /// an empty string.
        /// </summary>
        private static LeaveMessagePara Post(string id, DateTime submitTime)
        {
            LeaveMessagePara Para = new LeaveMessagePara { ID = id, User = "用户" + id, Title = "标题" + id, Contents = "内容" + id, SubmitTime = submitTime };
            Assert.True(LMManage.AddNewLeaveMessage(Para));
            return Para;
        }

        //读出所有行并关闭读取对象
        private static List<object[]> Rows(SqlDataReader reader)
        {
            List<object[]> Result = new List<object[]>();
            while (reader.Read())
            {
                object[] Row = new object[reader.FieldCount];
                reader.GetValues(Row);
                Result.Add(Row);
            }
            reader.Close();
            return Result;
        }

        [Fact]
        public void StartStoresTableCount()
        {
            Post("a", DateTime.Now);
            Post("b", DateTime.Now);
            // Two posts must give a stored count equal to the boxed int 2, so a count stored as a
            // long would fail this comparison.
            Assert.Equal(2, new StartedGlobal().Start());
        }

        [Fact]
        public void PostWritesEightValuesInColumnOrder()
        {
            LeaveMessagePara Para = new LeaveMessagePara { ID = AutoCreateID.NewID(), User = "用户", QQMSN = "10000", Title = "标题", Contents = "内容", WriteBack = "回复", SubmitTime = new DateTime(2026, 12, 13, 8, 30, 15), Comment = "备用" };
            Assert.True(LMManage.AddNewLeaveMessage(Para));
            // The expected array fixes the column order. SubmitTime has whole seconds, so it
            // survives datetime's 1/300-second rounding and comes back equal.
            Assert.Equal(new object[] { Para.ID, "用户", "10000", "标题", "内容", "回复", Para.SubmitTime, "备用" }, Rows(LMManage.GetLM(Para.ID)).Single());
        }

        [Fact]
        public void ListsNewestFirstBySubmitTimeAndAllWhenNotPositive()
        {
            //按文本排序时顺序相反
            Post("old", new DateTime(2025, 11, 30));
            Post("new", new DateTime(2027, 1, 2));
            Post("mid", new DateTime(2026, 6, 15));
            // By date the order is new (2027), mid (2026), old (2025); a limit of 2 keeps new and
            // mid, and 0 returns all three.
            Assert.Equal(new[] { "new", "mid" }, Rows(LMManage.GetLeaveMessage(2)).Select(x => x[0]));
            Assert.Equal(new[] { "new", "mid", "old" }, Rows(LMManage.GetLeaveMessage(0)).Select(x => x[0]));
            //一个请求的读取对象未关闭时，另一个请求（线程）照样能列出留言
            SqlDataReader First = LMManage.GetLeaveMessage(0);
            SqlDataReader Other = null;
            Thread Request = new Thread(() => Other = LMManage.GetLeaveMessage(0));
            Request.Start();
            Request.Join();
            // Other is read to the end while First is still open, and First is read afterwards.
            Assert.Equal(3, Rows(Other).Count);
            Assert.Equal(3, Rows(First).Count);
        }

        [Fact]
        public void ReadsOneMessageById()
        {
            Post("one", DateTime.Now);
            Post("two", DateTime.Now);
            Assert.Equal("内容two", Rows(LMManage.GetLM("two")).Single()[4]);
            Assert.Empty(Rows(LMManage.GetLM("none")));
        }

        [Fact]
        public void ReplySetsWriteBackOnly()
        {
            LeaveMessagePara Para = Post("r", DateTime.Now);
            Para.Title = "新标题";
            Para.WriteBack = "回复";
            Assert.True(LMManage.UpdateLeaveMessage(Para));
            // Skip(3).Take(3) picks Title, Contents and WriteBack: only WriteBack changes, even
            // though Para.Title was altered.
            Assert.Equal(new object[] { "标题r", "内容r", "回复" }, Rows(LMManage.GetLM("r")).Single().Skip(3).Take(3));
            Para.ID = "none";
            Assert.False(LMManage.UpdateLeaveMessage(Para));
        }

        [Fact]
        public void EditSetsTitleContentsAndWriteBackOnly()
        {
            LeaveMessagePara Para = Post("e", DateTime.Now);
            Para.User = "别人";
            Para.Title = "新标题";
            Para.Contents = "新内容";
            Para.WriteBack = "回复";
            Assert.True(LMManage.UpdateLeaveMessageAll(Para));
            // Take(6) covers ID, User, QQMSN, Title, Contents and WriteBack; User keeps its posted
            // value although Para.User was changed.
            Assert.Equal(new object[] { "e", "用户e", "", "新标题", "新内容", "回复" }, Rows(LMManage.GetLM("e")).Single().Take(6));
            Para.ID = "none";
            Assert.False(LMManage.UpdateLeaveMessageAll(Para));
        }

        [Fact]
        public void DeleteRemovesTheGivenIdsOnly()
        {
            Post("d1", DateTime.Now);
            Post("d2", DateTime.Now);
            Post("d3", DateTime.Now);
            Assert.True(LMManage.DeleteLeaveMessage("d1", "d3"));
            Assert.Equal(new[] { "d2" }, Rows(LMManage.GetLeaveMessage(0)).Select(x => x[0]));
        }

        [Fact]
        public void FormatStrEscapesMarkupBeforeAddingBreaksAndSpaces()
        {
            // Markup is escaped first, so the inserted <br> stays intact; CRLF becomes <br>, the
            // tab becomes three &nbsp; and each of the two spaces becomes one.
            Assert.Equal("&lt;b&gt;<br>&nbsp;&nbsp;&nbsp;a&nbsp;&nbsp;b", FormatString.FormatStr("<b>\r\n\ta  b"));
        }

        [Fact]
        public void DatabaseFailuresGiveFalseMinusOneOrNullWithTheCause()
        {
            Post("dup", DateTime.Now);
            Assert.False(LMManage.AddNewLeaveMessage(new LeaveMessagePara { ID = "dup", SubmitTime = DateTime.Now }));
            Assert.IsType<SqlException>(DBControl.DBControlError);
            // This points every query at a missing table; finally restores LM01 so later tests
            // still find their rows.
            LMManage.Tables = "NoSuchTable";
            try
            {
                Assert.Equal(-1, DBControl.TableCount());
                Assert.Contains("NoSuchTable", DBControl.DBExceptionEvent());
                Assert.Null(LMManage.GetLeaveMessage(1));
            }
            finally
            {
                LMManage.Tables = "LM01";
            }
        }
    }
}
