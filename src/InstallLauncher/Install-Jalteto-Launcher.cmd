@echo off
if "%~1"=="" ("%~dp0InstallLauncher.exe" --install) else ("%~dp0InstallLauncher.exe" --install "%~1")
pause
