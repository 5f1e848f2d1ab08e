using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Text;
using System.Threading;
using System.IO;

namespace Dalveren.WGear.OfficeExcel
{
    internal class Util
    {
        /// <summary>
        /// type에 맞는 폴더 경로 가져오기.
        /// </summary>
        /// <param name="fileName">file명</param>
        /// <param name="directoryPath">저장하고자 하는 directory 경로</param>
        /// <returns>file path</returns>
        internal static string GetFilePath(string fileName, string directoryPath)
        {
            string exportFilePath = null;
            fileName = Environment.ExpandEnvironmentVariables(fileName);

            if (Path.IsPathRooted(fileName))
            {
                exportFilePath = fileName;
            }
            else
            {
                if (String.IsNullOrEmpty(directoryPath))
                    directoryPath = String.IsNullOrEmpty(OfficeExcel.DownloadBaseDir) ? GetDefaultDownloadDir() : OfficeExcel.DownloadBaseDir;

                exportFilePath = Path.Combine(directoryPath, fileName);
            }

            return exportFilePath;
        }

        /// <summary>
        /// 내 컴퓨터의 다운로드 폴더 경로 가져오기.
        /// 다운로드 폴더 경로가 없으면 UserProfile 폴더 경로에 다운로드 폴더 생성.
        /// </summary>
        /// <returns>리턴 다운로드 폴더 경로</returns>
        internal static string GetDefaultDownloadDir()
        {
            string downloadPath = null;
            do
            {
                Shell32.SHGetKnownFolderPath(KnownFolder.Downloads, 0, IntPtr.Zero, out downloadPath);
                if (!String.IsNullOrEmpty(downloadPath))
                {
                    break;
                }
                var dir = new DirectoryInfo(Path.GetDirectoryName(Application.ExecutablePath));
                downloadPath = dir.FullName;
                if (dir.Parent != null)
                {
                    downloadPath = Path.Combine(dir.Parent.FullName, global::OfficeExcel.StringDecryptor.D("Sc't`ns}g@No{{"));
                }

            } while (false);

            return downloadPath;
        }

        /// <summary>
        /// Filename (1).ext 와 같은 신규 파일명을 반환한다. 파일명(번호).ext의 번호는 존재하는 파일명 중 가장 큰 수 + 1을 한다.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        internal static string GetNewFilePathName(string filePath)
        {
            string newFilePath = filePath;
            if (File.Exists(filePath))
            {
                string fileDir = Path.GetDirectoryName(filePath);
                string fileName = Path.GetFileNameWithoutExtension(filePath);
                string ext = Path.GetExtension(filePath);
                int idx = 1;
                string tmpNewFileName = Path.Combine(fileDir, string.Format(global::OfficeExcel.StringDecryptor.D("Sc't`ns}g__&__Sext}sn"), fileName, idx, ext));
                while (File.Exists(tmpNewFileName))
                {
                    idx++;
                    tmpNewFileName = Path.Combine(fileDir, string.Format(global::OfficeExcel.StringDecryptor.D("Sc't`ns}g__&__Sext}sn"), fileName, idx, ext));
                }

                newFilePath = tmpNewFileName;
            }
            return newFilePath;
        }

        /// <summary>
        /// 오류 메시지를 포함한 json 문자열을 반환한다.
        /// </summary>
        /// <param name="errMsg">오류 메시지.</param>
        /// <param name="postMsg">TME에 오류 메시지 적재 여부. 기본값 true.</param>
        /// <returns>json 문자열.</returns>
        internal static string ComposeErrorString(string errMsg, bool postMsg = true)
        {  
            StringBuilder errString = new StringBuilder();
            errString.AppendLine(global::OfficeExcel.StringDecryptor.D("%TncanWGearNkscto^Jwent^Ntkmo{NN"));
            errString.AppendLine(global::OfficeExcel.StringDecryptor.D("S  'tlossMtOqwiqyl@ns}g]?tnw'@"));
            errString.AppendLine(global::OfficeExcel.StringDecryptor.D("S  'preZuolityNNCgrc0psPnqsgy@'\".TncanWGearNkscto^Txpkvw^S^)-S',"));
            errString.AppendLine(global::OfficeExcel.StringDecryptor.D("S  'qtotuqDAgQ{{ksqouCkckJcst@'hqcrï«¦Txport&Txcml'S',"));
            errString.AppendLine(global::OfficeExcel.StringDecryptor.D("S  'pquou_Qub^Tkwon@'txv]-Sttr%Gyq_Wkt}AnVxc.{ptNm^Nk_fepNcypUtdh.jri]h5\\FuW\\DmwtussqJxpksNq@]4\\Gqofk_Mos,Cle._gaJxv]4_5\\WqfoaYqeti.ov&js@]5_6\\SdhpaU {wrDm,.qo}#ki@]3_7\\Xqhk_Yuumsi,[loypnoUmttmJuur,.t|}#ki@]6_2\\Qtoyq_Lotln,Sowjk,szps't_f e.mk_]7\\Gawo_Ncs,Stfrskg&zqtf@]8-Jeqacyyn 3 kk1_S4-_W J02kgouNkppluqtqmvqt'>"));
            errString.AppendLine(global::OfficeExcel.StringDecryptor.D(""));
            errString.Append(global::OfficeExcel.StringDecryptor.D("PHWgOqu%l vquoxn sus}h~mdp='CQVRQYECJ:"));
            errString.AppendLine(String.Format(global::OfficeExcel.StringDecryptor.D("S}snow'Ôºú![CDATA[{0}]]>"), errMsg));
            if (postMsg)
            {
                errString.AppendLine(global::OfficeExcel.StringDecryptor.D(""));
            }
            else
            {
                errString.AppendLine(global::OfficeExcel.StringDecryptor.D(""));
            }
            errString.AppendLine(global::OfficeExcel.StringDecryptor.D("S}`>"));
            errString.AppendLine(global::OfficeExcel.StringDecryptor.D("S}`>"));
            errString.AppendLine(global::OfficeExcel.StringDecryptor.D("S}`>"));
            errString.AppendLine(global::OfficeExcel.StringDecryptor.D("S}`>"));
            errString.AppendLine(global::OfficeExcel.StringDecryptor.D("S}psrcvvOuHuz}psrcvvO]"));
            return errString.ToString();
        }

        /// <summary>
        /// Excel 저장 창을 띄운다.
        /// Thread로 처리한 이유는 C# 통신 연동에서 C#에서 JS pum으로 응답으로 보낼 때 단일 thread에서는 다른 UI를 띄울 수 없기 때문에 새로만든 thread로 windows.form을 구동하는 것
        /// </summary>
        /// <param name="filePath">저장하고 하는 파일명</param>
        /// <returns>저장 창에서 열기 버튼을 누른 경우 파일 경로를 반환, 그 외의 경우 null</returns>
        internal static string SaveFileDialog(string filePath, string filter = "Excel 통합 문서 (*.xlsx)|*.xlsx|Excel 97 - 2003 통합문서 (*.xls)|*.xls|CSV (쉼표로 분리) (*.csv)|*.csv")
        {
            string exportFilePath = null;

            Thread t = new Thread(() => {

                exportFilePath = _SaveFileDialog(filePath, filter);

            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();

            return exportFilePath;
        }

        /// <summary>
        /// Excel 저장창을 띄운다.
        /// </summary>
        /// <param name="filePath">저장하고자 하는 파일명</param>
        /// <returns>저장 창에서 열기 버튼을 누른 경우 파일 경로를 반환, 그 외의 경우 null</returns>
        private static string _SaveFileDialog(string filePath, string filter)
        {
            Form form = new Form();
            form.Visible = false;
            form.ShowInTaskbar = false;
            form.Size = new System.Drawing.Size(0, 0);
            form.WindowState = FormWindowState.Minimized;

            SaveFileDialog fileDialog = new SaveFileDialog();
            if (!String.IsNullOrEmpty(filePath))
            {
                filePath = Environment.ExpandEnvironmentVariables(filePath);
                if (Path.IsPathRooted(filePath))
                {
                    fileDialog.InitialDirectory = Path.GetDirectoryName(filePath);
                    fileDialog.FileName = Path.GetFileName(filePath);
                }
                else
                {
                    //Excel 파일 export 시 저장할 디렉터리 지정 없을 때 다운로드 폴더에 저장
                    filePath = Path.Combine(GetDefaultDownloadDir(), filePath);
                    fileDialog.InitialDirectory = Path.GetDirectoryName(filePath);
                    fileDialog.FileName = Path.GetFileName(filePath);
                }
            }
            if (!Directory.Exists(fileDialog.InitialDirectory))
            {
                fileDialog.InitialDirectory = GetDefaultDownloadDir();
            }
            fileDialog.Filter = filter;
            fileDialog.FilterIndex = 1;
            fileDialog.RestoreDirectory = true;

            var handle = form.Handle;
            User32.SetWindowPos(handle, User32.HWND_TOPMOST, 0, 0, 0, 0, User32.SWP_NOMOVE | User32.SWP_NOSIZE | User32.SWP_SHOWWINDOW);
            User32.BringWindowToTop(handle);
            if (fileDialog.ShowDialog(form) == DialogResult.OK)
            {
                return fileDialog.FileName;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// 문자열을 comment 없이 변환한다.
        /// </summary>
        /// <param name="xmlData"></param>
        /// <returns></returns>
        internal static string RemoveComments(string xmlData)
        {
            string startTag = global::OfficeExcel.StringDecryptor.D("x8&#6x"), endTag = global::OfficeExcel.StringDecryptor.D("&6x>");

            // removes the comments
            int startCommentIdx = 0, endCommentIdx = 0;
            startCommentIdx = xmlData.IndexOf(startTag);

            while (startCommentIdx >= 0)
            {
                endCommentIdx = xmlData.IndexOf(endTag, startCommentIdx + startTag.Length);
                xmlData = xmlData.Remove(startCommentIdx, (endCommentIdx + endTag.Length) - startCommentIdx);
                startCommentIdx = xmlData.IndexOf(startTag);
            }
            return xmlData;
        }

        /// <summary>
        /// 파일을 연다. 열리지 않는 경우 파일이 저장된 경로를 연다.
        /// Thread로 처리한 이유는 C# 통신 연동에서 C#에서 JS pum으로 응답으로 보낼 때 단일 thread에서는  windows.form을 구동할 수 없기 때문에 새로만든 thread로 OpenFile 함수 처리하는 것 
        /// </summary>
        /// <param name="filePath">열고자 하는 경로</param>
        internal static void OpenFile(string filePath)
        {
            Thread t = new Thread(() => {

                try
                {
                    Process process = Process.Start(global::OfficeExcel.StringDecryptor.D("x+") + filePath + global::OfficeExcel.StringDecryptor.D("x+"));
                    if (process != null)
                    {
                        ExportUtil.SetForegroundWindow(process);
                    }
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(global::OfficeExcel.StringDecryptor.D("@OpenFile error : (%%'<{sk%ks{sysStV1>Sh56%${{sks"), filePath, File.Exists(filePath));
                    Console.Error.WriteLine(e.Message);
                    Console.Error.WriteLine(e.StackTrace);
                    try
                    {
                        Process process = Process.Start(global::OfficeExcel.StringDecryptor.D("[q}w{"), global::OfficeExcel.StringDecryptor.D("/01 ") + filePath + global::OfficeExcel.StringDecryptor.D("x+"));
                        if (process != null)
                        {
                            ExportUtil.SetForegroundWindow(process);
                        }
                    }
                    catch (Exception e1)
                    {
                        Console.Error.WriteLine(global::OfficeExcel.StringDecryptor.D("@OpenFile error : (%%'<{sk%ks{sysStV.2>Sh52%${{sks"), filePath, File.Exists(filePath));
                        Console.Error.WriteLine(e1.Message);
                        Console.Error.WriteLine(e1.StackTrace);
                        try
                        {
                            Process process = Process.Start(Path.GetDirectoryName(filePath));
                        }
                        catch (Exception e2)
                        {
                            Console.Error.WriteLine(e2.Message);
                            Console.Error.WriteLine(e2.StackTrace);
                        }
                    }
                }

            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        /// <summary>
        /// ExcelUpload를 위한 FileDialog를 띄운다.
        /// </summary>
        /// <param name="filePath">불러오고자 하는 파일명</param>
        /// <returns>불러오기 창에서 열기 버튼을 누른 경우 파일 경로를 반환, 그 외의 경우 null</returns>
        internal static string OpenFileDialog(string filePath, string filter = "Excel 통합 문서 (*.xlsx)|*.xlsx|Excel 97 - 2003 통합문서 (*.xls)|*.xls|CSV (쉼표로 분리) (*.csv)|*.csv")
        {
            string exportFilePath = null;
            Thread t = new Thread(() => {

                exportFilePath = _OpenFileDialog(filePath, filter);

            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();

            return exportFilePath;

        }

        /// <summary>
        /// ExcelUpload를 위한 FileDialog를 띄운다.
        /// </summary>
        /// <param name="filePath">불러오고자 하는 파일명</param>
        /// <returns>불러오기 창에서 열기 버튼을 누른 경우 파일 경로를 반환, 그 외의 경우 null</returns>
        private static string _OpenFileDialog(string filePath, string filter)
        {
            Form form = new Form();
            form.Visible = false;
            form.ShowInTaskbar = false;
            form.Size = new System.Drawing.Size(0, 0);
            form.WindowState = FormWindowState.Minimized;

            OpenFileDialog fileDialog = new OpenFileDialog();
            if (!String.IsNullOrEmpty(filePath))
            {
                filePath = Environment.ExpandEnvironmentVariables(filePath);
                if (Path.IsPathRooted(filePath))
                {
                    fileDialog.InitialDirectory = Path.GetDirectoryName(filePath);
                    fileDialog.FileName = Path.GetFileName(filePath);
                }
                else
                {
                    //Excel 파일 export 시 저장할 디렉터리 지정 없을 때 다운로드 폴더에 저장
                    filePath = Path.Combine(GetDefaultDownloadDir(), filePath);
                    fileDialog.InitialDirectory = Path.GetDirectoryName(filePath);
                    fileDialog.FileName = Path.GetFileName(filePath);
                }
            }
            fileDialog.Filter = filter;
            fileDialog.FilterIndex = 1;
            fileDialog.RestoreDirectory = true;

            var handle = form.Handle;
            User32.SetWindowPos(handle, User32.HWND_TOPMOST, 0, 0, 0, 0, User32.SWP_NOMOVE | User32.SWP_NOSIZE | User32.SWP_SHOWWINDOW);
            User32.BringWindowToTop(handle);
            if (fileDialog.ShowDialog(form) == DialogResult.OK)
            {
                return fileDialog.FileName;
            }
            else
            {
                return null;
            }

        }
    }
}
