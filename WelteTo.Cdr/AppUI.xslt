<?xml version="1.0"?>
<!-- CorelDRAW add-on registration: the docker that hosts WelteTo.Cdr.DockerUI and the button that shows it. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:frmwrk="Corel Framework Data">
  <xsl:output method="xml" encoding="UTF-8" indent="yes"/>
  <frmwrk:uiconfig>
    <frmwrk:applicationInfo userConfiguration="true" />
  </frmwrk:uiconfig>

  <xsl:template match="node()|@*">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>
    </xsl:copy>
  </xsl:template>

  <xsl:template match="uiConfig/items">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>
      <!-- Shows and hides the docker. -->
      <itemData guid="98766849-6022-40d1-9bef-3db2788cbc21" type="checkButton" noBmpOnMenu="true"
                check="*Docker('24814f4f-ea9f-4036-9bf5-4791f4d65819')"
                dynamicCategory="2cc24a3e-fe24-4708-9a74-9c75406eebcd" userCaption="字醒" enable="true"/>
      <!-- The WPF control CorelDRAW creates inside the docker, with the application object. -->
      <itemData guid="7575de6f-2aa3-43fa-aff6-ba7eab3fefea" type="wpfhost"
                hostedType="Addons\WelteTo\WelteToCdr.dll,WelteTo.Cdr.DockerUI" enable="true"/>
    </xsl:copy>
  </xsl:template>

  <xsl:template match="uiConfig/commandBars">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>
      <commandBarData guid="5b9a3b42-4573-4dbe-a47e-23bb6e2da383" type="toolbar" nonLocalizableName="WelteTo" userCaption="字醒">
        <toolbar>
          <item guidRef="98766849-6022-40d1-9bef-3db2788cbc21"/>
        </toolbar>
      </commandBarData>
    </xsl:copy>
  </xsl:template>

  <xsl:template match="uiConfig/dockers">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>
      <dockerData guid="24814f4f-ea9f-4036-9bf5-4791f4d65819" userCaption="字醒" wantReturn="true" focusStyle="noThrow">
        <container>
          <item dock="fill" margin="0,0,0,0" guidRef="7575de6f-2aa3-43fa-aff6-ba7eab3fefea"/>
        </container>
      </dockerData>
    </xsl:copy>
  </xsl:template>
</xsl:stylesheet>
