using System;

namespace LeaveMessageMVC.MVC.BusinessLogicLayer.SomeFunctions
{
    /// <summary>
    /// 这是一个自动生成ID的操作类
    /// </summary>
    public static class AutoCreateID
    {
        /// <summary>
        /// 这是一个自动生成ID的方法
        /// </summary>
        /// <returns>返回一个生成的ID</returns>
        public static string NewID()
        {
            // The ID is the culture-formatted current time with '-', ':' and spaces stripped, plus
            // a random 0 to 999 number, so its length varies with culture and with the random
            // part.
            String Currtime = DateTime.Now.ToString();
            string NewIDString = "";
            // A new Random per call is seeded from a new Guid rather than the clock, so calls in
            // quick succession do not all repeat the same suffix.
            Random Rnd = new Random(Guid.NewGuid().GetHashCode());

            foreach (char oldS in Currtime)
            {
                if (oldS != '-' && oldS != ':' && oldS != ' ')
                    NewIDString += oldS;
            }
            NewIDString += Rnd.Next(1000);

            return NewIDString;
        }
    }
}
