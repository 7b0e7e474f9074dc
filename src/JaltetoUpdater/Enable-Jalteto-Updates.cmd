@echo off
"%~dp0JaltetoUpdater.exe" --install "%~dp0."
pause
