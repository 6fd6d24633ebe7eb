/* Stand-in for the vendor's native client libraries CBSProductClient.dll, usExp.dll and
 * wscrashcli.dll (registration and licence checks, usage data, crash reports), which can't be
 * had. It is a licence-server stand-in and always refuses: init and start fail, registration
 * and checks fail, counts fail (-1), there is no update package and data collection stays
 * disabled. Built once under each of the three names. */
typedef void (*RegCheckCallBack)(int result, const void *message);

int CBSHPInit(int pid, const void *version, const void *email) { return 0; }
int CBSHPUnInit(void) { return 0; }
int CBSHPStart(void) { return 0; }
int CBSHPStop(void) { return 0; }
int CBSHPLocalRegister(const void *email, const void *code) { return 0; }
int CBSHPAntiEmailBreaker(const void *email, const void *lang, int type) { return 0; }
void CBSHPSetAntiEmailBreakerFinishCallBack(RegCheckCallBack callback) { }
void CBSHPAntiEmailRecordStopTime(void) { }
int CBSGetUsableCount(int pid, const void *email) { return -1; }
int CBSGetSumCount(int pid, const void *email) { return -1; }
int CBSSetUsedRecord(int pid, const void *email) { return -1; }
int CBSSetPreUsedRecords(int pid, const void *email, int count, int *usable) { return -1; }
int CBSGetNewInstallPackage(int pid, void *path, void *version, void *news, void *email, void *code) { return 0; }
int CBSGetNewInstallPackageEx(int pid, void *path, void *version, void *news, void *email, void *code, long long *type) { return 0; }
int CBSGetEnableDataCollect(void) { return 0; }
void CBSSetEnableDataCollect(int enable) { }
int CBSGetEnableTips(void) { return 0; }
void CBSSetEnableTips(int enable) { }
int CBSGetProductSuitEnable(void) { return 0; }
void CBSGetProductSuit(long long *rh, long long *rw, void **rurl, long long *uh, long long *uw, void **uurl) { }
void CBSSetDataCollectPID(int pid) { }
void CBSChangPID(int pid) { }
void CBSCommIncreaseDataCollectEx(const void *target, const void *key) { }
void CBSAutoCreatedIncreaseDataCollectEx(const void *target, const void *key) { }
void CBSCustomStringDataCollectEx(const void *target, const void *value) { }
void CBSUploadCollectData(void) { }
int CBSCaptureExceptionData(int pid, const void *v, const void *log, const void *crash, const void *feedback,
	const void *resource, const void *type, int time) { return 0; }
int CollectExpData(const void *name, const void *message, long long time) { return 0; }
int StartExpDataCollect(const void *config, const void *brand) { return 0; }
int StopExpDataCollect(void) { return 0; }
int InitCrashModule(int pid, const void *ver, const void *cmd, const void *para, const void *dir) { return -1; }
int UnInitCrashModule(void) { return -1; }
