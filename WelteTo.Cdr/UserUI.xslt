<?xml version="1.0"?>
<!-- CorelDRAW add-on registration: puts the 字醒 toolbar (AppUI.xslt) into the main window's toolbar area. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:frmwrk="Corel Framework Data" exclude-result-prefixes="frmwrk">
  <xsl:output method="xml" encoding="UTF-8" indent="yes"/>

  <xsl:template match="node()|@*">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>
    </xsl:copy>
  </xsl:template>

  <xsl:template match="uiConfig/containers/container[@guid='bee85f91-3ad9-dc8d-48b5-d2a87c8b2109']/container[@guid='Framework_MainFrame-layout']/dockHost[@guid='894bf987-2ec1-8f83-41d8-68f6797d0db4']">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>
      <xsl:if test="not(.//toolbar[@guidRef='5b9a3b42-4573-4dbe-a47e-23bb6e2da383'])">
        <toolbar guidRef="5b9a3b42-4573-4dbe-a47e-23bb6e2da383"/>
      </xsl:if>
    </xsl:copy>
  </xsl:template>
</xsl:stylesheet>
