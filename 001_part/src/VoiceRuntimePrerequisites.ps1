# Checks for the Visual C++ 2015-2022 x64 runtime and, unless $CheckOnly, installs it.
# Exit codes: 0 present, 1 missing, 20 download or installer start failed, 21 installer not validly signed.
$key = 'HKLM:\SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64'
function Test-VcRuntime { (Get-ItemProperty -Path $key -Name Installed -ErrorAction SilentlyContinue).Installed -eq 1 }
if (Test-VcRuntime) { exit 0 }
if ($CheckOnly) { exit 1 }
$file = Join-Path ([IO.Path]::GetTempPath()) ([IO.Path]::GetRandomFileName() + '.exe')
$code = 21
try {
    [Net.ServicePointManager]::SecurityProtocol = [Net.SecurityProtocolType]::Tls12
    Invoke-WebRequest -Uri 'https://aka.ms/vs/17/release/vc_redist.x64.exe' -OutFile $file -UseBasicParsing -ErrorAction Stop
    if ((Get-AuthenticodeSignature -FilePath $file).Status -eq 'Valid') {
        Start-Process -FilePath $file -ArgumentList '/install', '/quiet', '/norestart' -Wait -ErrorAction Stop
        $code = 1
    }
}
catch { $code = 20 }
Remove-Item -Path $file -Force -ErrorAction SilentlyContinue
if ($code -eq 1 -and (Test-VcRuntime)) { exit 0 }
exit $code
