@rem Stand-in for the store's server: test game build data.
@echo Tiny Quest is running %*
@ping -n 3 127.0.0.1 >nul
