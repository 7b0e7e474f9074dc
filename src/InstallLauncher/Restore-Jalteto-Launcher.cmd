@echo off
if "%~1"=="" ("%~dp0InstallLauncher.exe" --rollback) else ("%~dp0InstallLauncher.exe" --rollback "%~1")
pause
