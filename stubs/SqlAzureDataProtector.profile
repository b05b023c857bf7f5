<?xml version="1.0" encoding="utf-8"?>
<ArrayOfProfile xmlns:i="http://www.w3.org/2001/XMLSchema-instance" xmlns="http://schemas.datacontract.org/2004/07/ExecutionTool.Profile">
	<Profile>
		<Name>LocalTco</Name>
		<Orchestration>
			<CopyDatabase>false</CopyDatabase>
			<CopyToOnPremises>false</CopyToOnPremises>
			<DaysToKeep>0</DaysToKeep>
			<Export>false</Export>
			<NotificationList i:nil="true" />
			<VerifyExport>false</VerifyExport>
		</Orchestration>
		<Source>
			<DatabaseName>pocdb</DatabaseName>
			<EncryptedPassword>+x/jbuu+vyy/velBrm4x95TMhB1xsSEPUN6JXsqexLo=</EncryptedPassword>
			<ServerName>sourcesrv.database.windows.net</ServerName>
			<UserName>sqladmin</UserName>
		</Source>
		<TargetAzureStorage i:nil="true" />
		<TargetOnPremisesLocation i:nil="true" />
		<TargetSqlAzureVerification i:nil="true" />
	</Profile>
	<Profile>
		<Name>LocalTcoWrongPassword</Name>
		<Orchestration>
			<CopyDatabase>false</CopyDatabase>
			<CopyToOnPremises>false</CopyToOnPremises>
			<DaysToKeep>0</DaysToKeep>
			<Export>false</Export>
			<NotificationList i:nil="true" />
			<VerifyExport>false</VerifyExport>
		</Orchestration>
		<Source>
			<DatabaseName>pocdb</DatabaseName>
			<EncryptedPassword>yDM62t6OuckDOSkTa1g53g==</EncryptedPassword>
			<ServerName>sourcesrv.database.windows.net</ServerName>
			<UserName>sqladmin</UserName>
		</Source>
		<TargetAzureStorage i:nil="true" />
		<TargetOnPremisesLocation i:nil="true" />
		<TargetSqlAzureVerification i:nil="true" />
	</Profile>
	<Profile>
		<Name>LocalBackup</Name>
		<Orchestration>
			<CopyDatabase>true</CopyDatabase>
			<CopyToOnPremises>false</CopyToOnPremises>
			<DaysToKeep>0</DaysToKeep>
			<Export>true</Export>
			<NotificationList i:nil="true" />
			<VerifyExport>false</VerifyExport>
		</Orchestration>
		<Source>
			<DatabaseName>pocdb</DatabaseName>
			<EncryptedPassword>+x/jbuu+vyy/velBrm4x95TMhB1xsSEPUN6JXsqexLo=</EncryptedPassword>
			<ServerName>sourcesrv.database.windows.net</ServerName>
			<UserName>sqladmin</UserName>
		</Source>
		<TargetAzureStorage>
			<Description i:nil="true" />
			<EncryptedAccessKey>igE/4abarK6EU5VP8NqVqvxFpyiquijV2FLHhD+fi+DIjC/JeC9/McPLUhhPuP/5ihPUl+xB5f6QouorcM9Z/QCiutN72ZqiJc5FcMb8xOQLVJUXIEUfe0NEwVhX11vFeb3QL++0bVi5hXU7kjkT5ewWfwHD0gQnGkqLsrDDEALvqwOnWgiBXmyObQhUE5Q7NCtHtEPLMnSqXXPMuyDOXuJcWsSuteYHziEehaRXoi0nBdou5vqNUA==</EncryptedAccessKey>
			<StorageAccount>localstore</StorageAccount>
		</TargetAzureStorage>
		<TargetOnPremisesLocation i:nil="true" />
		<TargetSqlAzureVerification i:nil="true" />
	</Profile>
	<Profile>
		<Name>LocalFull</Name>
		<Orchestration>
			<CopyDatabase>true</CopyDatabase>
			<CopyToOnPremises>true</CopyToOnPremises>
			<DaysToKeep>7</DaysToKeep>
			<Export>true</Export>
			<NotificationList i:nil="true" />
			<VerifyExport>true</VerifyExport>
		</Orchestration>
		<Source>
			<DatabaseName>pocdb</DatabaseName>
			<EncryptedPassword>+x/jbuu+vyy/velBrm4x95TMhB1xsSEPUN6JXsqexLo=</EncryptedPassword>
			<ServerName>sourcesrv.database.windows.net</ServerName>
			<UserName>sqladmin</UserName>
		</Source>
		<TargetAzureStorage>
			<Description i:nil="true" />
			<EncryptedAccessKey>igE/4abarK6EU5VP8NqVqvxFpyiquijV2FLHhD+fi+DIjC/JeC9/McPLUhhPuP/5ihPUl+xB5f6QouorcM9Z/QCiutN72ZqiJc5FcMb8xOQLVJUXIEUfe0NEwVhX11vFeb3QL++0bVi5hXU7kjkT5ewWfwHD0gQnGkqLsrDDEALvqwOnWgiBXmyObQhUE5Q7NCtHtEPLMnSqXXPMuyDOXuJcWsSuteYHziEehaRXoi0nBdou5vqNUA==</EncryptedAccessKey>
			<StorageAccount>localstore</StorageAccount>
		</TargetAzureStorage>
		<TargetOnPremisesLocation>
			<Description i:nil="true" />
			<Location>OnPremises</Location>
		</TargetOnPremisesLocation>
		<TargetSqlAzureVerification>
			<DatabaseName>pocdb</DatabaseName>
			<EncryptedPassword>+x/jbuu+vyy/velBrm4x95TMhB1xsSEPUN6JXsqexLo=</EncryptedPassword>
			<ServerName>verifysrv.database.windows.net</ServerName>
			<UserName>sqladmin</UserName>
		</TargetSqlAzureVerification>
	</Profile>
</ArrayOfProfile>