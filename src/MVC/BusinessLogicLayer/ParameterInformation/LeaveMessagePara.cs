/*
 * Holds one message's fields as LMManage writes and reads them; each string starts as empty rather
 * than null, and SubmitTime stays DateTime.MinValue unless set.
 */
using System;

namespace LeaveMessageMVC.MVC.BusinessLogicLayer.ParameterInformation
{
    public class LeaveMessagePara
    {
        //ID字段
        public string ID = "";
        //用户
        public string User = "";
        //QQ或者MSN联系方式
        public string QQMSN = "";
        //留言标题
        public string Title = "";
        //留言的内容
        public string Contents = "";
        //给予的回复
        public string WriteBack = "";
        //备用字段
        public string Comment = "";
        //提交留言的时间
        public DateTime SubmitTime;

        public LeaveMessagePara()
        {

        }
    }
}
