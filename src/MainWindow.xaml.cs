/*
 * Reads a list of file names from an XML file on a background worker, then downloads each named
 * file over HTTP into the current directory and starts the main executable. The constructor wires
 * up the worker. DoWork fills the shared list, then a single progress report hands control to
 * DownloadFiles on the UI thread, which goes through the list in order. Errors while reading the
 * list reach the completion handler and appear as text in UpdateState.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Net;
using System.Xml;
using System.IO;
using System.Windows.Threading;
using System.ComponentModel;
using System.Collections;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Update
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    /// 
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the FileName attribute strings in document order. ReadUpdateList fills it before
        /// the progress report, and DownloadFiles then reads it.
        /// </summary>
        public ArrayList list = new ArrayList();
        public MainWindow()
        {
            InitializeComponent();

            BackgroundWorker downloadbw = new BackgroundWorker();//定义后台线程
            downloadbw.WorkerReportsProgress = true;//设置进度条触发
            downloadbw.WorkerSupportsCancellation = true;//是否支持取消
            downloadbw.DoWork += new DoWorkEventHandler(ReadUpdateList);//读取更新列表
            downloadbw.ProgressChanged += new ProgressChangedEventHandler(DownloadFiles);//逐个下载文件
            downloadbw.RunWorkerCompleted += (s, ev) => { if (ev.Error != null) UpdateState.Text = ev.Error.Message; };//读取更新列表出错时显示原因
            downloadbw.RunWorkerAsync();//启动后台线程
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so this check guards it.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        private void Min(object sender, RoutedEventArgs e)
        {
            this.WindowState = System.Windows.WindowState.Minimized;//窗口最小化
        }

        private void Exit(object sender, RoutedEventArgs e)
        {
            base.Close();
        }

        private void Window_Loaded_1(object sender, RoutedEventArgs e)
        {

        }
        private async void DownloadFiles(object sender, ProgressChangedEventArgs e)
        {
            string url = "http://updates.example/Brivitor FM/update/";
            // Files are fetched one after another. The awaits give the UI thread back, so the
            // counter text and the bar can repaint between chunks.
            for (int i = 0; i < list.Count; i++)
            {
                Filecount.Text =(i+1) + "/" + list.Count +  "当前下载：" + list[i].ToString();
                HttpWebRequest myrequest = (HttpWebRequest)WebRequest.Create(url + list[i].ToString());
                myrequest.UserAgent = "Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; Trident/5.0)";
                myrequest.Credentials = CredentialCache.DefaultCredentials;
                myrequest.Headers.Set("Pragma", "no-cache");
                myrequest.Timeout = 30000;
                myrequest.Referer = url + list[i].ToString();
                HttpWebResponse myresponse = (HttpWebResponse)await Task.Run(() => myrequest.GetResponse());//网络读取不占用界面线程
                long totalBytes = myresponse.ContentLength;//文件总大小
                UpdateProgess.Maximum = totalBytes;
                // ContentLength is -1 when the response has no length header.
                UpdateProgess.IsIndeterminate = totalBytes < 0;//服务器未给出文件大小
                Stream st = myresponse.GetResponseStream();
                // FileMode.Create replaces any existing file with the same name.
                Stream so = new FileStream(Environment.CurrentDirectory + "\\" + list[i].ToString(), FileMode.Create);
                long totalDownloadedByte = 0;
                byte[] by = new byte[1024];
                // Reads chunks of at most 1024 bytes until Read returns 0. A 2500-byte file gives
                // 1024, 1024 and 452, and the bar moves to 1024, 2048 and 2500.
                int osize = await Task.Run(() => st.Read(by, 0, by.Length));
                while (osize > 0)
                {
                    totalDownloadedByte = osize + totalDownloadedByte;
                    so.Write(by, 0, osize);
                    UpdateProgess.Value = totalDownloadedByte;
                    osize = await Task.Run(() => st.Read(by, 0, by.Length));
                }
                // Cleared so the next file starts from an empty bar.
                UpdateProgess.Value = 0;
                so.Close();
                st.Close();
            }
            UpdateState.Text = "更新完毕，正在重启...";
            System.Diagnostics.Process.Start(System.Windows.Forms.Application.StartupPath + "\\Brivitor FM.exe");
            base.Close();
        }
        private void ReadUpdateList(object sender,DoWorkEventArgs e)
        {
            BackgroundWorker bwSender = sender as BackgroundWorker;
            string path = Environment.CurrentDirectory + "\\cookies\\AutoUpdater.xml";
            // FileMode.Open throws when the file is absent. The exception ends DoWork and reaches
            // the completion handler, which shows its message.
            FileStream fsXMLfile = new FileStream(path, FileMode.Open);
            XmlTextReader ReadXmlfile = new XmlTextReader(fsXMLfile);
            // With no resolver, references to external DTDs or entities are not fetched.
            ReadXmlfile.XmlResolver = null;
            while (ReadXmlfile.Read())
            {
                if (ReadXmlfile.NodeType == XmlNodeType.Element && ReadXmlfile.Name == "UpdateFile")
                {
                    list.Add(ReadXmlfile.GetAttribute("FileName"));
                }
            }
            ReadXmlfile.Close();
            fsXMLfile.Close();
            // Raising ProgressChanged once the list is complete hands the download step to the
            // thread that started the worker, so DownloadFiles can touch the window's controls.
            bwSender.ReportProgress(list.Count);
        }
    }
}
