/*
 * Applies an update described by a JSON manifest: it reads the manifest named by the first
 * argument, waits up to 30 seconds for processes named after the app executable to exit and then
 * kills them, backs up and overwrites each target file, restores backups of the files that failed,
 * deletes the temp directory and starts the app if it exists. A separate mode, chosen by
 * "--self-update" plus three arguments, replaces the updater's own executable once its running
 * copy releases the file. Every step writes through Log into one shared in-memory buffer that
 * SaveLog rewrites to a file beside the executable. Main returns 0 on full success, 2 when some
 * files failed, and 1 when the manifest can't be used or an exception escapes.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace Updater;

/// <summary>
/// Deserialized with default System.Text.Json options, so JSON property names must match these
/// names exactly in case; absent properties keep the empty defaults, so a manifest without Files
/// gives an empty list and zero copies.
/// </summary>
public class UpdateManifest
{
    public string Version { get; set; } = "";
    public string AppDirectory { get; set; } = "";
    public string TempDirectory { get; set; } = "";
    public string AppExecutable { get; set; } = "";
    public List<UpdateFileInfo> Files { get; set; } = new();
}

/// <summary>
/// One file to copy: SourcePath is read, TargetPath is overwritten, and FileName is used only in
/// log lines and in the backup file's name.
/// </summary>
public class UpdateFileInfo
{
    public string SourcePath { get; set; } = "";
    public string TargetPath { get; set; } = "";
    public string FileName { get; set; } = "";
}

class Program
{
    /// <summary>
    /// Holds every timestamped line for the whole run; SaveLog writes all of it at once, so the log
    /// file reflects only what was buffered at the last SaveLog call.
    /// </summary>
    private static readonly StringBuilder LogBuilder = new();
    /// <summary>
    /// Stays null until Main sets it; while null, SaveLog writes nothing.
    /// </summary>
    private static string? LogFilePath;

    /// <summary>
    /// Each message goes to both sinks, and an empty message still becomes a blank, timestamped
    /// line in the buffer.
    /// </summary>
    private static void Log(string message)
    {
        var line = $"[{DateTime.Now:HH:mm:ss}] {message}";
        Console.WriteLine(message);  // 콘솔에는 타임스탬프 없이
        LogBuilder.AppendLine(line);
    }

    private static void SaveLog()
    {
        try
        {
            if (LogFilePath != null)
            {
                // Overwrites the file with the full buffer rather than appending, and any write
                // error is swallowed so logging never stops the update.
                File.WriteAllText(LogFilePath, LogBuilder.ToString(), Encoding.UTF8);
            }
        }
        catch { }
    }

    static async Task<int> Main(string[] args)
    {
        Console.OutputEncoding = Encoding.UTF8;

        // 로그 파일 경로 설정
        var appDir = AppDomain.CurrentDomain.BaseDirectory;
        LogFilePath = Path.Combine(appDir, "FlowUpdater.log");

        // 시작 로그
        try
        {
            // Written to the user temp directory before any argument check and overwritten on each
            // start, so even a run that fails early leaves its arguments behind.
            var startLogPath = Path.Combine(Path.GetTempPath(), "FlowUpdater_started.txt");
            File.WriteAllText(startLogPath, $"Started at {DateTime.Now}\nApp Dir: {appDir}\nArgs: {string.Join(" ", args)}");
        }
        catch { }

        // 자체 업데이트 모드 체크
        if (args.Length >= 4 && args[0] == "--self-update")
        {
            // Checked before the banner is logged; arguments beyond the fourth are ignored.
            return await SelfUpdateAsync(args[1], args[2], args[3]);
        }

        Log("═══════════════════════════════════════════");
        Log("         Flow 업데이트 프로그램");
        Log("═══════════════════════════════════════════");
        Log("");

        // Only the first argument is used as the manifest path; any others are ignored.
        if (args.Length == 0)
        {
            Log("[오류] 매니페스트 파일 경로가 필요합니다.");
            Log("사용법: Updater.exe <manifest_path>");
            SaveLog();
            // With its default argument WaitAndExit returns at once, so this path exits without
            // waiting for a key.
            WaitAndExit();
            return 1;
        }

        var manifestPath = args[0];
        Log($"[정보] 매니페스트: {manifestPath}");
        Log($"[정보] 로그 파일: {LogFilePath}");

        if (!File.Exists(manifestPath))
        {
            Log($"[오류] 매니페스트 파일을 찾을 수 없습니다: {manifestPath}");
            SaveLog();
            WaitAndExit();
            return 1;
        }

        try
        {
            var manifestJson = await File.ReadAllTextAsync(manifestPath);
            // Returns null only for a JSON literal null; malformed JSON throws and lands in the
            // catch at the end of Main.
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(manifestJson);

            if (manifest == null)
            {
                Log("[오류] 매니페스트를 파싱할 수 없습니다.");
                SaveLog();
                WaitAndExit();
                return 1;
            }

            Log($"[정보] 버전: {manifest.Version}");
            Log($"[정보] 앱 디렉토리: {manifest.AppDirectory}");
            Log($"[정보] 임시 디렉토리: {manifest.TempDirectory}");
            Log($"[정보] 업데이트 파일: {manifest.Files.Count}개");
            Log("");

            // 파일 목록 로그
            foreach (var f in manifest.Files)
            {
                Log($"  파일: {f.FileName}");
                Log($"    소스: {f.SourcePath}");
                Log($"    대상: {f.TargetPath}");
                Log($"    소스 존재: {File.Exists(f.SourcePath)}");
            }
            Log("");

            // 앱 종료 대기
            Log("[대기] 메인 앱 종료 대기중...");
            // Runs before any copy because a running app may hold its files open; it returns
            // whether or not the processes really ended.
            await WaitForAppToExitAsync(manifest.AppExecutable);
            Log("");

            // 파일 업데이트
            Log("[진행] 파일 업데이트 시작...");

            // 백업 디렉토리 생성
            var backupDir = Path.Combine(manifest.TempDirectory, "backup");
            // The backup folder lives under TempDirectory, which is deleted after the copy loop,
            // so backups last only until cleanup.
            Directory.CreateDirectory(backupDir);
            Log($"[정보] 백업 디렉토리: {backupDir}");

            int successCount = 0;
            var failedFiles = new List<(string fileName, string error, string backupPath, string targetPath)>();

            foreach (var file in manifest.Files)
            {
                Log($"  - {file.FileName}...");
                // Backups are keyed by the entry's place in the manifest as well, so two entries
                // with the same FileName keep separate backups.
                var backupPath = Path.Combine(backupDir, $"{manifest.Files.IndexOf(file)}_{file.FileName}");

                // A failure in any step of one entry is recorded and the loop moves on, so one bad
                // file doesn't stop the rest.
                try
                {
                    // 소스 파일 존재 확인
                    if (!File.Exists(file.SourcePath))
                    {
                        throw new FileNotFoundException($"소스 파일이 없습니다: {file.SourcePath}");
                    }

                    // 백업: 기존 파일 백업
                    if (File.Exists(file.TargetPath))
                    {
                        Log($"    백업: {backupPath}");
                        // Overwrite is allowed so a leftover backup from an earlier run with the
                        // same index and name is replaced.
                        File.Copy(file.TargetPath, backupPath, true);
                    }

                    // 대상 디렉토리 확인
                    var targetDir = Path.GetDirectoryName(file.TargetPath);
                    // GetDirectoryName gives null or empty for a bare file name or a root path,
                    // and then no directory is created.
                    if (!string.IsNullOrEmpty(targetDir) && !Directory.Exists(targetDir))
                    {
                        Log($"    디렉토리 생성: {targetDir}");
                        Directory.CreateDirectory(targetDir);
                    }

                    // 새 파일 복사
                    Log($"    복사 중: {file.SourcePath} -> {file.TargetPath}");
                    File.Copy(file.SourcePath, file.TargetPath, true);
                    Log($"    완료!");

                    successCount++;
                }
                catch (Exception ex)
                {
                    var errorMsg = $"{ex.GetType().Name}: {ex.Message}";
                    Log($"    실패: {errorMsg}");
                    // Stores the plain message; the exception type appears only in the log line
                    // above.
                    failedFiles.Add((file.FileName, ex.Message, backupPath, file.TargetPath));
                }
            }

            Log("");

            // 결과 처리
            if (failedFiles.Count > 0)
            {
                Log($"[경고] {failedFiles.Count}개 파일 업데이트 실패:");
                foreach (var (fileName, error, _, _) in failedFiles)
                {
                    Log($"  - {fileName}: {error}");
                }

                // 백업에서 복원 시도
                Log("");
                Log("[복구] 백업에서 복원을 시도합니다...");
                // Restores only files whose copy failed and whose backup exists, each to its own
                // TargetPath. Files that never had a target get no restore.
                foreach (var (fileName, _, backupPath, targetPath) in failedFiles)
                {
                    if (File.Exists(backupPath))
                    {
                        try
                        {
                            // Overwrites whatever the failed copy left at the target with the
                            // pre-update contents.
                            File.Copy(backupPath, targetPath, true);
                            Log($"  - {fileName} 복원됨");
                        }
                        catch (Exception ex)
                        {
                            Log($"  - {fileName} 복원 실패: {ex.Message}");
                        }
                    }
                }

                SaveLog();
                Log("");
                Log($"로그 파일 저장됨: {LogFilePath}");
                WaitAndExit();
                // 실패해도 앱 재시작
            }

            // Reached in both outcomes; with 3 entries and one failure it logs 2/3.
            Log($"[완료] {successCount}/{manifest.Files.Count}개 파일 업데이트됨");

            // 임시 파일 정리
            try
            {
                if (Directory.Exists(manifest.TempDirectory))
                {
                    // The recursive delete also removes the backup folder; errors such as a locked
                    // file are ignored.
                    Directory.Delete(manifest.TempDirectory, true);
                    Log("[정리] 임시 파일 삭제됨");
                }
            }
            catch { }

            // 로그 저장
            SaveLog();
            // Lines logged from here on reach only the console, since no later SaveLog runs on
            // this path.
            Log("");
            Log("[시작] Flow 앱을 재시작합니다...");

            // 앱 실행
            if (File.Exists(manifest.AppExecutable))
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = manifest.AppExecutable,
                    UseShellExecute = true,
                    WorkingDirectory = manifest.AppDirectory
                };
                // Started through the shell and not awaited, so the updater can exit while the app
                // keeps running.
                Process.Start(startInfo);
            }
            else
            {
                Log($"[오류] 앱을 찾을 수 없습니다: {manifest.AppExecutable}");
                WaitAndExit();
            }

            // A missing app executable doesn't change the code: 2 if any file failed, otherwise 0.
            return failedFiles.Count > 0 ? 2 : 0;
        }
        catch (Exception ex)
        {
            Log($"[오류] 업데이트 중 오류 발생: {ex.GetType().Name}");
            Log($"  메시지: {ex.Message}");
            Log($"  스택: {ex.StackTrace}");
            SaveLog();
            Log("");
            Log($"로그 파일 저장됨: {LogFilePath}");
            WaitAndExit();
            return 1;
        }
    }

    /// <summary>
    /// Pauses for a key press only when called with false; every call in Main uses the default
    /// true, so it returns immediately.
    /// </summary>
    private static void WaitAndExit(bool autoClose = true)
    {
        if (!autoClose)
        {
            Console.WriteLine();
            Console.WriteLine("아무 키나 누르면 종료됩니다...");
            Console.ReadKey();
        }
        // 자동 닫기: 바로 종료
    }

    /// <summary>
    /// 자체 업데이트 배치 스크립트 생성 및 실행
    /// </summary>
    public static void LaunchSelfUpdate(string newUpdaterPath, string targetUpdaterPath, string appExecutable)
    {
        // Writes a batch script to the temp directory, starts it hidden and returns without
        // waiting. The script polls tasklist once a second, for about ten rounds at most, until no
        // Updater.exe is listed, sleeps two more seconds, copies the new updater over the target,
        // starts the app if it exists, deletes the new updater file, and has a detached cmd delete
        // the script itself three seconds later.
        var batPath = Path.Combine(Path.GetTempPath(), $"FlowUpdaterSelfUpdate_{Guid.NewGuid():N}.bat");

        var batContent = $@"@echo off
chcp 65001 >nul
echo Flow Updater 자체 업데이트 중...

REM 기존 Updater 종료 대기 (최대 10초)
set /a count=0
:wait_loop
tasklist /FI ""IMAGENAME eq Updater.exe"" 2>nul | find /I ""Updater.exe"" >nul
if errorlevel 1 goto :do_update
if %count% geq 10 goto :do_update
timeout /t 1 /nobreak >nul
set /a count+=1
goto :wait_loop

:do_update
REM 잠시 더 대기 (파일 잠금 해제)
timeout /t 2 /nobreak >nul

REM 새 Updater로 교체
copy /Y ""{newUpdaterPath}"" ""{targetUpdaterPath}"" >nul 2>&1
if errorlevel 1 (
    echo [오류] Updater.exe 교체 실패
    timeout /t 5
    goto :cleanup
)

echo Updater.exe 업데이트 완료!

REM 앱 재시작
if exist ""{appExecutable}"" (
    start """" ""{appExecutable}""
)

:cleanup
REM 임시 파일 정리
del /Q ""{newUpdaterPath}"" >nul 2>&1

REM 이 배치 파일 자체 삭제 (지연)
start /b """" cmd /c ""timeout /t 3 /nobreak >nul & del /Q \""{batPath}\""""
exit";
        // The script's first command switches the console to code page 65001, matching the UTF-8
        // used to write it.
        File.WriteAllText(batPath, batContent, Encoding.UTF8);

        // 배치 파일 실행
        Process.Start(new ProcessStartInfo
        {
            FileName = batPath,
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            CreateNoWindow = true
        });
    }

    /// <summary>
    /// Runs when Main sees --self-update: waits for exclusive access to targetPath, copies
    /// newUpdaterPath over it, deletes the source file and starts the app if it exists.
    /// </summary>
    private static async Task<int> SelfUpdateAsync(string newUpdaterPath, string targetPath, string appExecutable)
    {
        Log("═══════════════════════════════════════════");
        Log("      Flow Updater 자체 업데이트");
        Log("═══════════════════════════════════════════");
        Log("");
        Log($"[정보] 새 Updater: {newUpdaterPath}");
        Log($"[정보] 대상 경로: {targetPath}");
        Log($"[정보] 앱 실행파일: {appExecutable}");

        try
        {
            // 파일 잠금 해제 대기
            Log("[대기] 기존 Updater 종료 대기...");
            var maxWait = 15; // 최대 15초
            // Each attempt opens the target with FileShare.None, which succeeds only when no other
            // process holds it open. FileNotFoundException is an IOException, so a missing target
            // also just waits. After 15 failed attempts, about 15 seconds, the copy is tried
            // anyway, and a still-locked file then throws into the catch below.
            for (int i = 0; i < maxWait; i++)
            {
                try
                {
                    using (var fs = File.Open(targetPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    {
                        // 잠금 없음 확인됨
                        break;
                    }
                }
                catch (IOException)
                {
                    Log($"  대기 중... ({i + 1}/{maxWait})");
                    await Task.Delay(1000);
                }
            }

            // Updater.exe 교체
            Log("[진행] Updater.exe 교체 중...");
            File.Copy(newUpdaterPath, targetPath, true);
            Log("[완료] Updater.exe 업데이트 완료!");

            // 임시 파일 정리
            try { File.Delete(newUpdaterPath); } catch { }

            // 앱 재시작
            if (File.Exists(appExecutable))
            {
                Log("[시작] 앱 재시작...");
                Process.Start(new ProcessStartInfo
                {
                    FileName = appExecutable,
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(appExecutable)
                });
            }

            SaveLog();
            // Returns 0 even when appExecutable doesn't exist, since starting the app is skipped
            // rather than treated as an error.
            return 0;
        }
        catch (Exception ex)
        {
            Log($"[오류] 자체 업데이트 실패: {ex.Message}");
            SaveLog();
            return 1;
        }
    }

    /// <summary>
    /// Matches processes by name only, taken from the executable's file name without extension: for
    /// App\Main.exe it polls for any process named Main, including ones started from other folders.
    /// </summary>
    private static async Task WaitForAppToExitAsync(string appPath)
    {
        var processName = Path.GetFileNameWithoutExtension(appPath);
        var maxWait = TimeSpan.FromSeconds(30);
        var startTime = DateTime.Now;

        Log($"[대기] 프로세스 이름: {processName}");

        // Polls once a second for 30 seconds of wall-clock time and returns as soon as a poll
        // finds no match.
        while (DateTime.Now - startTime < maxWait)
        {
            var processes = Process.GetProcessesByName(processName);

            if (processes.Length == 0)
            {
                Log("[확인] 메인 앱이 종료되었습니다.");
                return;
            }

            Log($"  실행 중인 프로세스: {processes.Length}개");
            foreach (var p in processes)
            {
                // Only the count is used, so each poll's Process objects are disposed right away.
                p.Dispose();
            }

            await Task.Delay(1000);
        }

        Log("");
        Log("[경고] 앱이 아직 실행 중입니다. 강제 종료 시도...");

        try
        {
            // After the timeout every process with that name is killed; each failure is logged and
            // the next process is still tried, then a 2-second pause runs before returning to the
            // copy step.
            var processes = Process.GetProcessesByName(processName);
            foreach (var p in processes)
            {
                Log($"  종료 시도: PID {p.Id}");
                try { p.Kill(); }
                catch (Exception ex) { Log($"  강제 종료 실패: {ex.Message}"); }
                p.Dispose();
            }
            await Task.Delay(2000);
        }
        catch (Exception ex)
        {
            Log($"  강제 종료 실패: {ex.Message}");
        }
    }
}
