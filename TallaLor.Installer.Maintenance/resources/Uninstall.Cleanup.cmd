@echo off
rem Removes the temporary uninstaller once it has exited. Both paths come only from the
rem environment: TALLALOR_UNINSTALL_TEMP_EXE and TALLALOR_UNINSTALL_TEMP_DIRECTORY.
if not defined TALLALOR_UNINSTALL_TEMP_EXE exit /b 1
if not defined TALLALOR_UNINSTALL_TEMP_DIRECTORY exit /b 1
set attempts=0
:wait
rem The running program keeps its file locked, so the delete succeeds only after it exits.
del /f /q "%TALLALOR_UNINSTALL_TEMP_EXE%" >nul 2>&1
if not exist "%TALLALOR_UNINSTALL_TEMP_EXE%" goto remove
set /a attempts+=1
if %attempts% geq 300 exit /b 1
waitfor /t 1 TallaLorUninstallCleanup >nul 2>&1
goto wait
:remove
rem The folder holds this script too; leaving the script first lets the folder go with it.
(goto) 2>nul & rd /s /q "%TALLALOR_UNINSTALL_TEMP_DIRECTORY%"
