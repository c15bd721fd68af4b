# make: the stand-in native library and both projects; make test: the tests; make run: the program
STUB_DIR = stubs/ELRONEX_TCPIP_API
STUB     = $(STUB_DIR)/libELRONEX_TCPIP_API.so
READER   = src/TSILx_Readers/CSV_Reader

# Mono finds the stand-in for DllImport("ELRONEX_TCPIP_API.dll") here
export LD_LIBRARY_PATH := $(CURDIR)/$(STUB_DIR):$(LD_LIBRARY_PATH)

.PHONY: all test run

all: $(STUB)
	dotnet build $(READER)/CSV_Reader.csproj

$(STUB): $(STUB_DIR)/ELRONEX_TCPIP_API.c
	gcc -shared -fPIC -O2 -Wall -o $@ $< -lpthread

test: $(STUB)
	dotnet test tests/CSV_Reader.Tests/CSV_Reader.Tests.csproj

# The code reads its INI and data under their Windows names, which Mono takes as
# file names in the current folder: run/ holds links under those names.
run: all
	mkdir -p run
	ln -sf ../$(READER)/Config/CSV_Reader.ini 'run/C:\ELRONEX\Default\Services\Config\CSV_Reader.ini'
	ln -sf ../$(READER)/Data/Simulated_Data.csv 'run/C:\ELRONEX\Default\Data\Simulated_Data.csv'
	cd run && mono ../$(READER)/bin/Debug/net48/CSV_Reader.exe
