/*
 * Runs a Windows service that sends an HTTP GET to a configured URL at set times of day. OnStart
 * reads WeatherServer.xml into mUrl and TimeList, which holds "HH:mm" strings, then sets timeID
 * and timeDate to the first slot still ahead today, or to tomorrow if today's slots are past. A
 * timer ticking every minute calls TimedEvent, which sends the request once timeDate is reached
 * and the current slot's time has come, then moves to the next slot and rolls over to the next day
 * after the last one. Pause and Continue stop and restart that timer, and progress is written to
 * the event log.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.ServiceProcess;
using System.Timers;
using System.Diagnostics;
using System.Net;

namespace WhertherServer1
{
    public class Service1 : ServiceBase
    {
        /// <summary>
        /// 访问URL
        /// </summary>
        private string mUrl;
        /// <summary> 
        /// 清理所有正在使用的资源。
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components is created in InitializeComponent, so it is only null if disposal runs
            // before the constructor finishes.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            // 
            // Service1
            // 
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }

        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// 时间段列表
        /// </summary>
        private List<string> TimeList = new List<string>();
        /// <summary>
        /// 时间列号
        /// </summary>
        private int timeID = 0;
        /// <summary>
        /// 下次访问日期
        /// </summary>
        private DateTime timeDate;
        /// <summary>
        /// 定时器
        /// </summary>
        private System.Timers.Timer timer;

        /// <summary>
        /// 服务构造函数
        /// </summary>
        public Service1()
        {
            InitializeComponent();
            // This replaces the "Service1" name set in InitializeComponent, so the service runs as
            // "WeatherServer".
            ServiceName = "WeatherServer";
            this.CanStop = true;
            this.CanPauseAndContinue = true;
            this.AutoLog = true;

            this.mUrl = "http://";
            timer = new System.Timers.Timer();
            //到达时间的时候执行事件  
            timer.Elapsed += new System.Timers.ElapsedEventHandler(TimedEvent);
            // One minute matches the minute resolution of the "HH:mm" slots, and the <= test in
            // TimedEvent catches a slot even if a tick lands late.
            timer.Interval = 60000;
            //是否执行System.Timers.Timer.Elapsed事件，默认为true。若关闭则时间不会走动，也不会触发Elapsed事件
            timer.Enabled = true;
        }

        /// <summary>
        /// 读取配置文件
        /// </summary>
        /// <returns>时间段个数</returns>
        private int Getconfig()
        {
            // The file is looked up next to the program's binaries, not in the current working
            // directory.
            string target = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WeatherServer.xml");
            XmlDocument doc = new XmlDocument();
            // A missing or malformed file throws here, and the exception is not caught in
            // Getconfig or OnStart.
            doc.Load(target);
            //访问连接部分
            XmlNodeList configList = doc.SelectNodes("Weather");
            if (configList != null)
            {
                foreach (XmlNode node in configList)
                {
                    // A Weather element without a Value attribute throws a NullReferenceException
                    // here.
                    this.mUrl = node.Attributes["Value"].Value;
                    //读取一级节点
                    XmlNode n2 = node.SelectSingleNode("Times");
                    //读取二级节点
                    if (n2 != null)
                    {
                        foreach (XmlNode xi in n2.SelectNodes("*"))
                        {
                            // Every element under Times needs a Value attribute; comments are skipped.
                            // Entries are appended, so reading the file again adds duplicates.
                            TimeList.Add(xi.Attributes["Value"].Value);
                        }
                    }
                }
            }
            // OnStart ignores this return value and reads TimeList.Count directly.
            return TimeList.Count;
        }
        /// <summary>
        /// 服务启动时执行
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            FileStream fs = new FileStream(@"d:\mcWindowsService.txt", FileMode.OpenOrCreate, FileAccess.Write);
            StreamWriter m_streamWriter = new StreamWriter(fs);
            // Seeking to the end makes each start append a line, because OpenOrCreate with write
            // access does not truncate the file.
            m_streamWriter.BaseStream.Seek(0, SeekOrigin.End);
            m_streamWriter.WriteLine("mcWindowsService: Service Started" + DateTime.Now.ToString() + "\n");
            m_streamWriter.Flush();
            m_streamWriter.Close();
            fs.Close();

            EventLog.WriteEntry("天气服务启动");
            //读取配置文件
            Getconfig();
            EventLog.WriteEntry("访问网址为：" + mUrl + "时间段个数：" + TimeList.Count);
            //检索时间段
            if (TimeList.Count > 0)
            {
                EventLog.WriteEntry("首次访问时间为：" + TimeList[0]);
                //获取当前时间
                DateTime now = DateTime.Now;
                string startTime = now.ToString("HH:mm");

                //今天的时段都已过时，等到明天
                this.timeDate = now.Date.AddDays(1);
                // The search compares strings, so slots must be zero-padded "HH:mm" in ascending
                // order. For slots 08:00, 12:00 and 18:00 and a start at 13:05, "18:00" is the
                // first entry greater than "13:05", so timeID becomes 2 and timeDate becomes
                // today.
                for (int i = 0; i < TimeList.Count; i++)
                {
                    //出发时间已经开始
                    if (string.Compare(TimeList[i], startTime) > 0)
                    {
                        // If no slot matches, timeID is left unchanged and the day is already set
                        // to tomorrow.
                        this.timeID = i;
                        this.timeDate = now.Date;
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// 服务停止时执行
        /// </summary>
        protected override void OnStop()
        {
            EventLog.WriteEntry("天气服务停止");
        }
        /// <summary>
        /// 服务暂停时执行
        /// </summary>
        protected override void OnPause()
        {
            timer.Stop();
        }
        /// <summary>
        /// 服务继续时执行
        /// </summary>
        protected override void OnContinue()
        {
            timer.Start();
        }
        /// <summary>
        /// 定时器时间到时执行事件
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private void TimedEvent(object source, ElapsedEventArgs e)
        {
            //获取当前时间
            DateTime now = DateTime.Now;
            // A slot fires when timeDate is today or earlier and its time is at or before the
            // current minute. For slot "18:00" it fires on the 18:00 tick, or on the first later
            // tick if that one was missed.
            string startTime = now.ToString("HH:mm");

            //出发时间已经开始
            if (now.Date >= this.timeDate && string.Compare(TimeList[timeID], startTime) <= 0)
            {
                //执行一次访问
                CreateGetHttpResponse(this.mUrl)?.Close();
                // The response is closed right after the request to release the connection, and a
                // null result still counts as a visit.
                EventLog.WriteEntry("本次访问时间为：" + TimeList[timeID]);
                // With three slots, firing slot 2 makes timeID 3, which resets it to 0 and moves
                // timeDate to tomorrow.
                this.timeID++;
                //到时段末尾，重新开始计算
                if (this.timeID >= TimeList.Count)
                {
                    this.timeID = 0;
                    this.timeDate = now.Date.AddDays(1);
                }
            }
            else
            {
                // When nothing is due, the current minute is logged on each tick.
                EventLog.WriteEntry(startTime);
            }
        }
        /// <summary>
        /// 创建GET方式的HTTP请求
        /// </summary>
        /// <param name="url">请求的URL</param>
        /// <returns></returns>
        public static HttpWebResponse CreateGetHttpResponse(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }
            try
            {
                // For a URL that is not HTTP, the cast gives null and the next line throws, which
                // the catch turns into a null result.
                HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
                request.KeepAlive = false;
                request.Method = "GET";
                // The 30000 ms timeout limits how long a tick can block on the request.
                request.Timeout = 30000;
                return request.GetResponse() as HttpWebResponse;
            }
            catch
            {
                return null;
            }
        }
    }
}
