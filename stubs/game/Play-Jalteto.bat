@echo off
rem Stand-in for the stock launcher released with Jalteto V41 Third Job; the real one is unavailable here.
cd /d "%~dp0"
start "" engine.exe /load english
