/*
 * Shows a borderless splash window while a background thread brings the local client folder in
 * line with a file tree sent by the server, then starts the client. On load the form reads the
 * configuration and starts two threads: one fetches the background picture, the other runs
 * CheckUpdate. CheckUpdate may first clear the UI folder, then fetches a nested tree of files and
 * folders with hashes and download URLs. CheckFolder walks that tree and downloads each missing or
 * changed file into UpdateFiles\Main. UpdateFile then moves that tree over the Beauty folder, and
 * StartApp launches the client with a date-based token.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using Launcher.Core;

using Newtonsoft.Json.Linq;
using System.Diagnostics;
using IWshRuntimeLibrary;
using System.Runtime.InteropServices;


namespace Launcher
{
    public class FormMain : Form {

        private PictureBox pictureBox1;
        private ProgressBar progressBar1;
        private Label labMessage;
        private PictureBox picLogo;
        /// <summary>
        /// Set to true by CheckFolder whenever a file is missing locally or its hash differs.
        /// </summary>
        private bool HasUpdate = false;

		[DllImport("user32.dll")]
		internal static extern bool SetProcessDPIAware();

		private KLoger myLoger = KLoger.Instance;
		/// <summary>
		/// Count of manifest files checked so far, shown on the progress bar, so it must stay
		/// within progressBar1.Maximum.
		/// </summary>
		private int checkFileAmount = 0;
		/// <summary>
		/// Same singleton the other methods reach through SoftConfig.Instance; it is loaded in
		/// FormMain_Load before either worker thread reads ApiUrl or UIVersion.
		/// </summary>
		private SoftConfig cfg = SoftConfig.Instance;
		private System.ComponentModel.IContainer components = null;

		public FormMain()
        {
            InitializeComponent();
            labMessage.BackColor = Color.Transparent;
        }


        private void FormMain_Load(object sender, EventArgs e)
		{
			try
			{
				// Any failure of the DPI call is ignored so loading always continues.
				SetProcessDPIAware();//解决界面缩放问题
			}
			catch (Exception ex1)
			{
			}

            // Fixed pixel layout that overrides the designer values: an 800 by 600 window centred
            // in the primary screen's working area. Example: a 1920 by 1040 working area gives
            // Left 560 and Top 220.
            Width = 800;
            Height = 600;
            Left = (Screen.PrimaryScreen.WorkingArea.Width - this.Width) / 2;
            Top = (Screen.PrimaryScreen.WorkingArea.Height - this.Height) / 2;
            progressBar1.Top = 565;
            progressBar1.Left = 10;
            progressBar1.Width = 780;
            labMessage.Left = 10;
            labMessage.Top = 540;
            labMessage.ForeColor = Color.White;
            picLogo.Width = 108;
            picLogo.Height = 160;
            picLogo.Left = 668;
            picLogo.Top = 24;
            picLogo.BackColor = Color.Transparent;

            // Client install folder that CheckFolder hashes against and UpdateFile fills; it is
            // created so it exists on a first run.
            var appPath = AppDomain.CurrentDomain.BaseDirectory + @"\Beauty";
            if (!Directory.Exists(appPath))
            {
                Directory.CreateDirectory(appPath);
            }
			// Must run before the threads below, since both build their request URLs from ApiUrl.
			cfg.LoadFromFile();

            Thread threadImg = new Thread(LoadBgImg);
            threadImg.IsBackground = true;
            threadImg.Start();
            // Reset before CheckUpdate starts counting progress.
            checkFileAmount = 0;
            Thread threadUpdate = new Thread(CheckUpdate);
            threadUpdate.IsBackground = true;
            threadUpdate.Start();

            this.CreateDesktopLnk();
        }

        /// <summary>
        /// Runs on its own background thread. It asks the server for a background image URL and
        /// keeps the built-in URL if the reply can't be read, after showing the error. It then
        /// downloads the image with a 3 second timeout and deletes an older desktop shortcut.
        /// </summary>
        private void LoadBgImg()
        {
            // 加载背景图
            var defaultImg = "http://s.cn.bing.net/az/hprichbg/rb/CattleEgrets_ZH-CN8513428115_800x600.jpg";
			var html = NetHelper.GetUrlSrouce(SoftConfig.Instance.ApiUrl + "/Software/LoginBg");
			try
			{
				// The reply must be a JSON object with a url field; any parse or lookup failure
				// leaves defaultImg unchanged.
				var bgInfo = JObject.Parse(html);
				defaultImg = bgInfo["url"].ToString();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message + ex.StackTrace);
			}
			try
            {
                WebRequest wr = WebRequest.Create(defaultImg);
                wr.Timeout = 3000;
                pictureBox1.BackColor = Color.Transparent;
                // A failed download is swallowed and the picture box is left without an image.
                pictureBox1.Image = Image.FromStream(wr.GetResponse().GetResponseStream());
            }
            catch
            {
            }
            pictureBox1.SizeMode = PictureBoxSizeMode.StretchImage;

			try
			{
				string desktopName = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
				DirectoryInfo root = new DirectoryInfo(desktopName);
				FileInfo[] files = root.GetFiles();
				for (int i = 0; i < files.Length; i++)
				{
					// The name match is case-insensitive through ToLower, only the first match is
					// deleted, and any I/O error is only logged.
					if (files[i].Name.ToLower() == "美业管家.lnk")
					{
						System.IO.File.Delete(files[i].FullName);
						break;
					}
				}
			}
			catch (Exception ex)
			{
				KLoger.Instance.Error("删除旧图标出错", ex);
			}
		}

        /// <summary>
        /// Writes a desktop shortcut to Launcher.exe through the Windows Script Host COM object on
        /// every start, replacing one of the same name; failures are logged, not shown.
        /// </summary>
        private void CreateDesktopLnk()
        {
			try
			{
				string desktopName = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

				//创建一个 Shell 实例
				WshShell shell = new WshShell();
				//通过Shell创建快捷方式
				IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(desktopName + "\\美魔方.lnk");
				shortcut.TargetPath = Application.StartupPath + "\\Launcher.exe";//快捷方式指向的目标
				shortcut.Arguments = "";//快捷方式指向的目标程序的参数
				shortcut.Description = "美魔方";//备注信息
				shortcut.WorkingDirectory = Application.StartupPath;//起始位置
				shortcut.WindowStyle = 1;//目标应用程序的运行模式(1-正常、3-最大化、7-最小化)
				shortcut.Save();//保存快捷方式，如果不调用这个函数，将不能创建快捷方式  
			}
			catch (Exception ex)
			{
				KLoger.Instance.Error("创建桌面快捷方式失败", ex);
			}
		}

		/// <summary>
		/// Starts BeautyClient.exe in the Beauty folder with one argument: the lower-case hex MD5
		/// of a fixed string followed by today's date as yyyyMMdd, so the token changes from day to
		/// day. The launcher form then closes.
		/// </summary>
		private void StartApp()
        {
			var pFolder = new DirectoryInfo(Application.StartupPath + "\\Beauty\\");
			var appExe = pFolder.FullName + "\\BeautyClient.exe";
			var token = Md5(string.Concat("Bravovia.Beauty", DateTime.Now.ToString("yyyyMMdd")), Encoding.UTF8);
			Process.Start(appExe, " " + token);
            this.Close();
        }

		/// <summary>
		/// Best-effort recursive delete: each file and subfolder is tried on its own and every
		/// failure is ignored. One locked file therefore stays, along with its parent folders,
		/// while the rest is removed. The final Directory.Delete is non-recursive and succeeds only
		/// if everything beneath it is gone.
		/// </summary>
		public void DeleteFolder(string path)
		{
			var pFolder = new DirectoryInfo(path);

			var files = pFolder.GetFiles();
			foreach (FileInfo file in files)
			{
				try
				{
					System.IO.File.Delete(file.FullName);
				}
				catch
				{ }
			}
			DirectoryInfo[] folders = pFolder.GetDirectories();
			foreach (DirectoryInfo folder in folders)
			{
				try
				{
					DeleteFolder(folder.FullName);
				}
				catch
				{ }
			}
			try
			{
				Directory.Delete(path);
			}
			catch
			{ }
		}

		/// <summary>
		/// Returns the 32-character lower-case hex MD5 of the string encoded with enc. PadLeft
		/// keeps leading zeros: byte 0x0A formats as "a" and becomes "0a".
		/// </summary>
		public static string Md5(string prestr, Encoding enc)
		{
			StringBuilder sb = new StringBuilder(32);
			byte[] hash = new System.Security.Cryptography.MD5CryptoServiceProvider().ComputeHash(enc.GetBytes(prestr));
			for (var i = 0; i < hash.Length; i++)
			{
				sb.Append(hash[i].ToString("x").PadLeft(2, '0'));
			}
			return sb.ToString();
		}


        private void ShowMsg(string msg)
        {
            this.labMessage.Text = msg; 
        }

        /// <summary>
        /// Assigning a value above progressBar1.Maximum makes ProgressBar throw, which would end
        /// the update through CheckUpdate's catch.
        /// </summary>
        private void SetProgress()
        {
            this.progressBar1.Value = this.checkFileAmount;
        }

        /// <summary>
        /// Body of the update thread, and the order matters. The UI-version check runs first, so a
        /// cleared UI folder is then seen as missing files and downloaded again. The manifest is
        /// checked next, the downloads are moved into place, and only a successful move starts the
        /// client. Any uncaught error is logged, shown and closes the form.
        /// </summary>
        private void CheckUpdate()
        {
			try
			{
				Activate();
				Thread.Sleep(1000);
				ShowMsg("正在清理缓存数据...");
				// A failure here, such as an unreachable server or a non-numeric version, is
				// ignored, and the file check goes ahead with the existing UI folder.
				try
				{
					// The timestamp query value makes each request URL different, so a cached
					// reply is not reused.
					string verUi = NetHelper.GetUrlSrouce(SoftConfig.Instance.ApiUrl + "/Software/UIVersion?v=" + DateTime.Now.ToString("yyyyMMddHHmmss"));
					var uiInfo = JObject.Parse(verUi);
					var UiVersion = Convert.ToInt64(uiInfo["Version"]);
					var LocalVersion = Convert.ToInt64(SoftConfig.Instance.UIVersion);
					// Example: a server Version of 20 against a local UIVersion of 19 stores 20
					// and deletes Beauty\UI; an equal or lower version leaves both alone.
					if (UiVersion > LocalVersion)
					{
						SoftConfig.Instance.UIVersion = UiVersion.ToString();
						SoftConfig.Instance.Save();
						//Ui版本有更新过，清空UI目录
						var appFolder = Application.StartupPath + "\\Beauty\\UI";
						if (System.IO.Directory.Exists(appFolder))
						{
							DeleteFolder(appFolder);
						}
					}
				}
				catch
				{

				}
				ShowMsg("正在从服务器获取升级信息...");
				var html = NetHelper.GetUrlSrouce(SoftConfig.Instance.ApiUrl + "/Software/Index?v=" + DateTime.Now.ToString("yyyyMMddHHmmss"));
				var obj = JObject.Parse(html);
				var folderMain = (JObject)obj.GetValue("folderMain");
				var folderJson = folderMain.ToString();
				// Counts the files in the whole tree by counting the text "md5": in the serialised
				// JSON. Example: three file entries make the text 18 characters shorter after
				// removal, and 18 / 6 gives 3. This matches the file count only if no other key or
				// value contains that text.
				string withoutMd5 = folderJson.Replace("\"md5\":", "");
				int fileCount = (folderJson.Length - withoutMd5.Length) / "\"md5\":".Length;
				progressBar1.Maximum = fileCount;
				var downloadPath = AppDomain.CurrentDomain.BaseDirectory + "\\UpdateFiles\\Main";
				if (!Directory.Exists(downloadPath))
					Directory.CreateDirectory(downloadPath);
				// A false result means DownloadError has already shown the failure and closed the
				// form, so nothing is moved.
				if (!CheckFolder(folderMain, AppDomain.CurrentDomain.BaseDirectory + "\\Beauty\\", downloadPath))
					return;
				var ret = UpdateFile(downloadPath);
				// If the move fails, UpdateFile has already told the user, and the form closes
				// without starting the client.
				if (ret)
					StartApp();
				else
					this.Close();

			}
			catch (Exception ex)
			{
				// TopMost is cleared so the message box is not hidden behind the form.
				this.TopMost = false;
				KLoger.Instance.Error("升级失败", ex);
				MessageBox.Show("升级失败，请重新打开软件", "提醒", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				this.Close();
			}
		}

		/// <summary>
		/// Moves every file under the download folder to the same relative place under Beauty,
		/// replacing existing files, then recurses into subfolders and stops at the first one that
		/// fails. A missing folder means nothing was downloaded and counts as success. Any error,
		/// such as a file still in use, shows a message asking the user to close open windows and
		/// returns false; files already moved stay moved.
		/// </summary>
		private static bool UpdateFile(string folder)
		{

			if (Directory.Exists(folder))
			{
				try
				{
					DirectoryInfo pFolder = new DirectoryInfo(folder);
					var FileList = pFolder.GetFiles();
					for (var i = 0; i < FileList.Length; i++)
					{
						var destFile = FileList[i].FullName.Replace(Path.Combine("UpdateFiles", "Main"), "Beauty");
						var parentDir = Path.GetDirectoryName(destFile);
						if (!Directory.Exists(parentDir))
						{
							Directory.CreateDirectory(parentDir);
						}

						if (System.IO.File.Exists(destFile))
						{
							System.IO.File.Delete(destFile);
						}
						try
						{
							System.IO.File.Move(FileList[i].FullName, destFile);
						}
						catch 
						{ 
							// Rethrown so the outer catch reports the failure rather than skipping
							// the file.
							throw;
						}
					}
					DirectoryInfo[] FolderList = pFolder.GetDirectories();
					for (var f = 0; f < FolderList.Length; f++)
					{
						var ret = UpdateFile(FolderList[f].FullName);
						if (ret == false)
						{
							return false;
						}
					}
					return true;
				}
				catch
				{
					MessageBox.Show("由于本次启动软件需要更新，请确保您已经关闭所有打开的软件窗口。", "错误信息");
					return false;
				}
			}
			else
			{
				return true;
			}
		}



		/// <summary>
		/// TopMost is cleared first so the always-on-top form does not cover the message box; the
		/// form then closes.
		/// </summary>
		private void DownloadError(string msg)
		{
			this.TopMost = false;
			MessageBox.Show("升级失败，请重新打开软件.\r\n" + msg, "提醒", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			Close();
		}

		/// <summary>
		/// Walks one manifest node recursively: each entry in files has name, md5 and url, and each
		/// entry in folders has path plus its own files and folders. A file whose copy under
		/// appPath is missing or hashes differently is downloaded to the same relative place under
		/// downloadPath. On the first file that cannot be fetched it calls DownloadError and
		/// returns false, which stops the whole walk.
		/// </summary>
		private bool CheckFolder(JObject jo, string appPath, string downloadPath)
        {
            if (!Directory.Exists(downloadPath)) Directory.CreateDirectory(downloadPath);
            
            var it_files = (JArray)jo.GetValue("files");
            for(int i = 0; i < it_files.Count; i++)
			{
                var _file = (JObject)it_files[i];
                bool blnUpdate = false;
                string fileName = _file.GetValue("name").ToString();
                string fullPath = appPath + fileName;
                ShowMsg("正在检测文件：" + fileName.Split('.')[0]);
                if (!System.IO.File.Exists(fullPath))
                {
                    myLoger.Info("本地文件不存在，需要更新：" + fullPath);
                    this.HasUpdate = true;
                    blnUpdate = true;
                }
                // A missing file also fails this test, because FileMD5 then returns exception text
                // instead of a hash. Both sides are lowercased because FileMD5 gives upper-case
                // hex.
                if (FileMD5(fullPath).ToLower() != _file.GetValue("md5").ToString().ToLower())
                {
                    blnUpdate = true;
                    this.HasUpdate = true; 
                    myLoger.Info("MD5不一致，需要更新：" + fullPath);

                }
                if (blnUpdate)// 需要升级
                {
                    ShowMsg("正在升级文件：" + fileName.Split('.')[0]);
                    var downloadFilePath = downloadPath + "\\" + fileName;
                    downloadFilePath.Replace(@"\\", @"\");
                    try
                    {
                        KWebClient wc1 = new KWebClient();
                        wc1.DownloadFile(_file.GetValue("url").ToString(), downloadFilePath);
                        myLoger.Info("下载需要更新的文件：" + downloadFilePath);

                        string md5 = _file.GetValue("md5").ToString();
                        int times = 1;
                        // Re-downloads while the hash still differs, waiting 500 ms between tries,
                        // and gives up through DownloadError after ten re-downloads.
                        while (FileMD5(downloadFilePath).ToLower() != md5.ToLower())
                        {
                            myLoger.Info("下在文件MD5不一致：计算值：" + FileMD5(downloadFilePath).ToLower() + "服务器值：" + md5.ToLower());

                            ShowMsg("正在重新下在(" + times + ")：" + fileName);

                            KWebClient wc = new KWebClient();
                            wc.DownloadFile(_file.GetValue("url").ToString(), downloadFilePath);
                            times++;
                            if (times > 10)
                            {
                                myLoger.Info("下载文件失败(" + times + ")：" + fileName);
                                DownloadError("下载文件失败(" + times + ")：" + fileName);
                                return false;
                            }
                            System.Threading.Thread.Sleep(500);
                        }
                    }
                    catch (Exception ex1)
                    {
                        myLoger.Error("下载更新文件出错。" + _file.ToString(), ex1);
                        DownloadError("下载文件出错：" + fileName);
                        return false;
                    }
                }
                // Counted for every file, fetched or already current, so the bar reaches fileCount
                // when the whole tree is done.
                checkFileAmount++;
                this.SetProgress();

            } // 文件处理完成
			//递归查找文件
			var it_folders = (JArray)jo.GetValue("folders");
			for (int i = 0; i < it_folders.Count; i++)
			{
				var _folder = (JObject)it_folders[i];
				var folderPath = _folder.GetValue("path").ToString();
				var tempPath = appPath + "\\" + folderPath + "\\";
				var tempDownPath = downloadPath + "\\" +  folderPath + "\\";
				tempPath = tempPath.Replace(@"\\", @"\");
				tempDownPath = tempDownPath.Replace(@"\\", @"\");
				if (!this.CheckFolder(_folder, tempPath, tempDownPath))
					return false;
            }
            return true;

        }


        /// <summary>
        /// Returns the file's MD5 as 32 upper-case hex digits, with the dashes from BitConverter
        /// removed. On any failure, such as a missing or locked file, it returns the exception text
        /// instead, which does not match a manifest hash, so callers treat the file as changed.
        /// </summary>
        private string FileMD5(string path)
        {
            try
            {
                FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                System.Security.Cryptography.MD5 md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
                var md5Hash = md5.ComputeHash(file);
                string filemd5 = BitConverter.ToString(md5Hash);
                filemd5 = filemd5.Replace("-", "");
                file.Close();
                return filemd5;
            }
            catch (Exception ex)
            {
                return ex.ToString();
            }
        }



        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }


        /// <summary>
        /// Designer layout: a borderless, always-on-top window with the picture filling it and the
        /// label and logo placed on the picture. FormMain_Load later replaces most of these sizes
        /// and positions. It also wires the Load event that starts everything.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Launcher.FormMain));
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.labMessage = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.picLogo = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.pictureBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picLogo)).BeginInit();
            this.SuspendLayout();

            //pictureBox1
            // 
            this.pictureBox1.BackColor = System.Drawing.Color.FromArgb(255, 128, 0);
            this.pictureBox1.Controls.Add(this.labMessage);
            this.pictureBox1.Controls.Add(this.picLogo);
            this.pictureBox1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pictureBox1.Location = new System.Drawing.Point(0, 0);
            this.pictureBox1.Margin = new System.Windows.Forms.Padding(3, 3, 3, 0);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(782, 553);
            this.pictureBox1.TabIndex = 1;
            this.pictureBox1.TabStop = false;
            // 
            // labMessage
            // 
            this.labMessage.AutoSize = true;
            this.labMessage.Location = new System.Drawing.Point(12, 476);
            this.labMessage.Name = "labMessage";
            this.labMessage.Size = new System.Drawing.Size(106, 15);
            this.labMessage.TabIndex = 3;
            this.labMessage.Text = "正在初始化...";
            // 
            // picLogo
            // 
            this.picLogo.Image = ((System.Drawing.Image)(resources.GetObject("picLogo.Image")));
            this.picLogo.Location = new System.Drawing.Point(15, 12);
            this.picLogo.Name = "picLogo";
            this.picLogo.Size = new System.Drawing.Size(108, 145);
            this.picLogo.TabIndex = 3;
            this.picLogo.TabStop = false;
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(12, 510);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(758, 31);
            this.progressBar1.TabIndex = 2;

            //FormMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(255, 128, 0);
            this.ClientSize = new System.Drawing.Size(782, 553);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.pictureBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormMain";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "美魔方";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.FormMain_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.pictureBox1.ResumeLayout(false);
            this.pictureBox1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picLogo)).EndInit();
            this.ResumeLayout(false);

        }
    }
}
